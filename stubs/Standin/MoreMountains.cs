// Stand-in for the MoreMountains Feedbacks asset (MMF_Player and its feedbacks): a plain stand-in that keeps
// a player's feedback list and plays initialized feedbacks, not the real asset. Nothing is animated.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    /// <summary>
    /// Plays its feedbacks on request. Each feedback knows its player from the start but only plays once
    /// initialized; with InitializationMode 0 (script) nothing initializes them but a script.
    /// </summary>
    public partial class MMF_Player : MonoBehaviour
    {
        [SerializeField] private List<MMF_Feedback> FeedbacksList;
        [SerializeField] private int InitializationMode;
        [SerializeField] private bool AutoPlayOnEnable;
        [SerializeField] private bool AutoPlayOnStart;
        private bool IsPlaying { get; set; }

        internal static MMF_Player Create(Transform parent, string name, params MMF_Feedback[] feedbacks)
        {
            var holder = new GameObject(name);
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            var player = holder.AddComponent<MMF_Player>();
            player.FeedbacksList = new List<MMF_Feedback>(feedbacks);
            holder.SetActive(true);
            return player;
        }

        void Awake()
        {
            foreach (MMF_Feedback feedback in FeedbacksList)
            {
                feedback.Bind(this);
                if (InitializationMode > 0) feedback.Initialization(this);
            }
        }

        internal void PlayFeedbacks()
        {
            IsPlaying = true;
            foreach (MMF_Feedback feedback in FeedbacksList) feedback.Play();
            IsPlaying = false;
        }
    }

    [Serializable]
    public partial class MMF_Feedback
    {
        private bool _initialized;
        private MMF_Player Owner;
        [SerializeField] private bool Active = true;
        [SerializeField] private string Label;

        internal void Bind(MMF_Player owner) => Owner = owner;
        internal void Play() { if (_initialized && Active) Animate(); }
        internal virtual void Animate() { }

        public virtual void Initialization(MMF_Player owner)
        {
            Owner = owner;
            _initialized = true;
        }
    }

    /// <summary>Scales its target (the shown cost) when played.</summary>
    [Serializable]
    public partial class MMF_Scale : MMF_Feedback
    {
        [SerializeField] private Transform AnimateScaleTarget;
        [SerializeField] private int Mode;
        [SerializeField] private bool DetermineScaleOnPlay;

        internal static MMF_Scale For(Transform target) => new MMF_Scale { AnimateScaleTarget = target };
        internal override void Animate() { if (AnimateScaleTarget) AnimateScaleTarget.localScale = Vector3.one; }
    }
}
