// generated skeleton
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Pathfinding;
using MoreMountains.Feedbacks;
using BepInEx.Logging;
using TMPro;

namespace MoreMountains.Feedbacks
{
    public partial class MMF_Player : MonoBehaviour
    {
        private List<MMF_Feedback> FeedbacksList;
        private int InitializationMode;
        private bool AutoPlayOnEnable;
        private bool AutoPlayOnStart;
        private bool IsPlaying { get; set; }
    }
    public partial class MMF_Feedback
    {
        private bool _initialized;
        private MMF_Player Owner;
        private bool Active;
        private string Label;
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Initialization(MMF_Player owner) { }
    }
    public partial class MMF_Scale : MMF_Feedback
    {
        private Transform AnimateScaleTarget;
        private int Mode;
        private bool DetermineScaleOnPlay;
    }
}
