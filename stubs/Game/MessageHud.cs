// Stand-in for the game's MessageHud: shows messages to the local player, one at a time in the
// centre of the screen (each for four seconds) and queued in the top-left corner. Every message
// shown is also kept in m_shown, in order, for the driver to read.
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public static MessageHud instance { get; private set; }

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public float m_centerMessageDuration = 4f;
    public float m_topLeftMessageDuration = 4f;
    public readonly List<MsgData> m_shown = new List<MsgData>();
    private readonly Queue<MsgData> m_msgQueue = new Queue<MsgData>();
    private float m_centerTimer;
    private float m_topLeftTimer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_centerTimer > 0f)
        {
            m_centerTimer -= dt;
            if (m_centerTimer <= 0f && m_messageCenterText)
                m_messageCenterText.text = "";
        }
        m_topLeftTimer -= dt;
        if (m_topLeftTimer <= 0f)
        {
            if (m_msgQueue.Count > 0)
            {
                MsgData next = m_msgQueue.Dequeue();
                if (m_messageText)
                    m_messageText.text = next.m_amount > 1 ? next.m_text + " x" + next.m_amount : next.m_text;
                m_topLeftTimer = m_topLeftMessageDuration;
            }
            else if (m_messageText)
                m_messageText.text = "";
        }
    }

    /// <summary>
    /// This stub ignores showQueue and forceShow; in the game's MessageHud, forceShow lets a
    /// message show even while the user has hidden the HUD.
    /// </summary>
    public void ShowMessage(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null, bool showQueue = false, bool forceShow = false)
    {
        if (Localization.instance != null)
            text = Localization.instance.Localize(text);
        var message = new MsgData { m_type = type, m_text = text ?? "", m_amount = amount, m_icon = icon };
        if (type == MessageType.TopLeft)
        {
            m_msgQueue.Enqueue(message);
            m_shown.Add(message);
            return;
        }
        if (m_messageCenterText)
            m_messageCenterText.text = message.m_text;
        m_centerTimer = m_centerMessageDuration;
        m_shown.Add(message);
    }

    /// <summary>Driver: forgets every message shown and queued.</summary>
    public void ClearMessages()
    {
        m_shown.Clear();
        m_msgQueue.Clear();
        m_centerTimer = m_topLeftTimer = 0f;
        if (m_messageText)
            m_messageText.text = "";
        if (m_messageCenterText)
            m_messageCenterText.text = "";
    }
}
