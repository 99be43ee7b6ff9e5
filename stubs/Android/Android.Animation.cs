// Stands in for Android.Animation: AnimatorInflater reads the app's animator XML (a <set> gives an AnimatorSet, an
// <objectAnimator> an ObjectAnimator); an animator started ends at once: AnimationEnd is posted to the UI thread.
using System;

namespace Android.Animation
{
    public abstract class Animator : Java.Lang.Object
    {
        public Java.Lang.Object Target { get; private set; }
        public event EventHandler AnimationEnd;
        public virtual void SetTarget(Java.Lang.Object target) => Target = target;
        public virtual void Start() => AndroidHost.Device.Require().Post(() => AnimationEnd?.Invoke(this, EventArgs.Empty));
    }

    public sealed class AnimatorSet : Animator
    {
    }

    public sealed class ObjectAnimator : Animator
    {
    }

    public static class AnimatorInflater
    {
        public static Animator LoadAnimator(Android.Content.Context context, int id) => AndroidHost.Layouts.IsAnimatorSet(id) ? new AnimatorSet() : new ObjectAnimator();
    }
}
