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

namespace NGS.MeshFusionPro
{
    public partial class MeshFusionSource : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] private void AssignToController() { }
    }
}
