// Stands in for AndroidX.AppCompat.App.AppCompatActivity and AndroidX.Fragment.App: FragmentActivity (its back press
// pops the fragment back stack, else finishes), Fragment (attached to the activity, its view created into a container
// of the activity's window) and FragmentManager/FragmentTransaction: Commit posts the transaction to the UI thread;
// Add/Replace create the fragment's view (OnCreateView, then OnViewCreated once in the container; a container id not in
// the window throws), then bring it to the activity's state (OnStart, OnResume); a removed fragment gets OnStop and
// loses its view (OnDestroyView). A transaction added to the back stack is reversed by PopBackStackImmediate. OnCreateAnimation is
// asked with the transaction's animator id and its answer ignored (animations end at once).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using AndroidHost;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager fragments;
        public FragmentManager SupportFragmentManager => fragments ??= new FragmentManager(this);

        /// <summary>Pops the fragment back stack when it has entries, else finishes.</summary>
        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate()) base.OnBackPressed();
        }

        internal override void DispatchLifecycle() => fragments?.MoveToActivityState();
    }

    public class Fragment : Java.Lang.Object
    {
        internal FragmentManager Manager;
        internal bool Started, Resumed;

        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public View View { get; internal set; }
        public Android.Content.Res.Resources Resources => (Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to a context.")).Resources;
        public LayoutInflater LayoutInflater => (Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to a context.")).LayoutInflater;
        public void StartActivity(Intent intent) => (Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to Activity")).StartActivity(intent);

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual Animation OnCreateAnimation(int transit, bool enter, int nextAnim) => null;

        /// <summary>
        /// Gives only the type name and hash, while AndroidX also puts the fragment's internal key
        /// and any id or tag in the string.
        /// </summary>
        public override string ToString() => GetType().Name + "{" + GetHashCode().ToString("x") + "}";
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        readonly List<(Fragment Fragment, int ContainerId)> added = new();
        readonly List<FragmentTransaction> backStack = new();
        readonly List<FragmentTransaction> pending = new();
        int nextIndex;

        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

        public int BackStackEntryCount => backStack.Count;
        public IBackStackEntry GetBackStackEntryAt(int index) => backStack[index];
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        internal bool IsAdded(Fragment fragment) => added.Any(a => a.Fragment == fragment);

        /// <summary>Runs the committed transactions, then reverses the top back stack entry; false when the stack is empty.</summary>
        public bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            if (backStack.Count == 0) return false;
            var record = backStack[^1];
            backStack.RemoveAt(backStack.Count - 1);
            for (int i = record.Ops.Count - 1; i >= 0; i--)
            {
                var op = record.Ops[i];
                Remove(op.Fragment, op.PopExit, detach: true);
                foreach (var old in op.Removed) Add(old, op.ContainerId, op.PopEnter);
            }
            return true;
        }

        internal void ExecutePendingTransactions()
        {
            while (true)
            {
                FragmentTransaction next;
                lock (pending) { if (pending.Count == 0) return; next = pending[0]; pending.RemoveAt(0); }
                Execute(next);
            }
        }

        internal int Enqueue(FragmentTransaction transaction)
        {
            int index;
            lock (pending) { pending.Add(transaction); index = transaction.InBackStack ? nextIndex++ : -1; }
            Device.Require().Post(ExecutePendingTransactions);
            return index;
        }

        void Execute(FragmentTransaction transaction)
        {
            foreach (var op in transaction.Ops)
            {
                if (op.Replace)
                    foreach (var old in added.Where(a => a.ContainerId == op.ContainerId && a.Fragment != op.Fragment).Select(a => a.Fragment).ToList())
                    {
                        op.Removed.Add(old);
                        Remove(old, op.Exit, detach: !transaction.InBackStack);
                    }
                Add(op.Fragment, op.ContainerId, op.Enter);
            }
            if (transaction.InBackStack) backStack.Add(transaction);
        }

        void Add(Fragment fragment, int containerId, int animation)
        {
            if (IsAdded(fragment)) throw new Java.Lang.IllegalStateException("Fragment already added: " + fragment);
            if (activity.FindViewById(containerId) is not ViewGroup container)
            {
                var device = Device.Require();
                throw new Java.Lang.IllegalArgumentException($"No view found for id 0x{containerId:x} ({device.Settings.PackageName}:id/{device.ResourceTable.NameOf(containerId)}) for fragment {fragment}");
            }
            fragment.Manager = this;
            fragment.Activity = activity;
            added.Add((fragment, containerId));
            var view = fragment.OnCreateView(activity.LayoutInflater, container, null);
            fragment.View = view;
            if (view != null)
            {
                container.AddView(view);
                fragment.OnViewCreated(view, null);
                fragment.OnCreateAnimation(0, true, animation);
            }
            MoveToState(fragment);
        }

        void Remove(Fragment fragment, int animation, bool detach)
        {
            if (!IsAdded(fragment)) return;
            fragment.Resumed = false;
            if (fragment.Started) { fragment.Started = false; fragment.OnStop(); }
            if (fragment.View is View view)
            {
                fragment.OnCreateAnimation(0, false, animation);
                (view.Parent as ViewGroup)?.RemoveView(view);
                fragment.OnDestroyView();
                fragment.View = null;
            }
            added.RemoveAll(a => a.Fragment == fragment);
            // Detaching only clears Activity and Manager; this stub has no OnDestroy or OnDetach
            // to call, where AndroidX destroys and detaches a fragment removed outside the back
            // stack.
            if (detach) { fragment.Activity = null; fragment.Manager = null; }
        }

        /// <summary>Brings every added fragment to the activity's state.</summary>
        internal void MoveToActivityState()
        {
            foreach (var (fragment, _) in added.ToArray()) MoveToState(fragment);
            if (activity.IsDestroyed) foreach (var (fragment, _) in added.ToArray()) Remove(fragment, 0, detach: true);
        }

        void MoveToState(Fragment f)
        {
            bool start = activity.Started && !activity.IsDestroyed, resume = start && activity.Resumed;
            if (start && !f.Started) { f.Started = true; f.OnStart(); }
            if (resume && !f.Resumed) { f.Resumed = true; f.OnResume(); }
            // Leaving the resumed state calls nothing here, while AndroidX calls OnPause before
            // any OnStop; Remove skips it in the same way.
            if (!resume) f.Resumed = false;
            if (!start && f.Started) { f.Started = false; f.OnStop(); }
        }

        public interface IBackStackEntry
        {
            string Name { get; }
        }
    }

    /// <summary>Operations in order; each Add/Replace takes the custom animations set before it.</summary>
    public class FragmentTransaction : Java.Lang.Object, FragmentManager.IBackStackEntry
    {
        internal sealed class Op
        {
            public bool Replace;
            public int ContainerId, Enter, Exit, PopEnter, PopExit;
            public Fragment Fragment;
            public readonly List<Fragment> Removed = new();
        }

        readonly FragmentManager manager;
        internal readonly List<Op> Ops = new();
        int enter, exit, popEnter, popExit;
        bool committed;
        internal bool InBackStack;

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public string Name { get; private set; }

        public FragmentTransaction SetCustomAnimations(int enter, int exit) => SetCustomAnimations(enter, exit, 0, 0);
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit)
        {
            (this.enter, this.exit, this.popEnter, this.popExit) = (enter, exit, popEnter, popExit);
            return this;
        }

        /// <summary>
        /// A zero id gets no special case, unlike AndroidX, where Add with 0 gives a fragment with
        /// no container in the window; the manager looks up 0 like any other id.
        /// </summary>
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => AddOp(false, containerViewId, fragment);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            if (containerViewId == 0) throw new Java.Lang.IllegalArgumentException("Must use non-zero containerViewId");
            return AddOp(true, containerViewId, fragment);
        }

        public FragmentTransaction AddToBackStack(string name) { InBackStack = true; Name = name; return this; }

        /// <summary>Posts the transaction to the UI thread; returns its back stack index, or -1 when not added to the back stack.</summary>
        public int Commit()
        {
            // There is no saved-state check: AndroidX throws when Commit comes after the activity
            // has saved its state, and this stub never does.
            if (committed) throw new Java.Lang.IllegalStateException("commit already called");
            committed = true;
            return manager.Enqueue(this);
        }

        FragmentTransaction AddOp(bool replace, int containerId, Fragment fragment)
        {
            Ops.Add(new Op { Replace = replace, ContainerId = containerId, Fragment = fragment ?? throw new ArgumentNullException(nameof(fragment)), Enter = enter, Exit = exit, PopEnter = popEnter, PopExit = popExit });
            return this;
        }
    }
}
