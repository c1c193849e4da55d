// Stand-in for the Unity engine's KeyCode.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum KeyCode
    {
        C,
        LeftAlt,
        P,
        RightAlt,
        X,
        Z,
    }
}
