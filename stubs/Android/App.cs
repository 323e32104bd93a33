// Stand-in for the Android host's Android.App types: the members that Evsavel.Android.Common calls,
// plus what a host (the example, the tests) needs to see the dialog, tap it, read what it opened and
// recreate it as on rotation.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Unlike Xamarin, whose Application.Context is read-only, this stub lets the host set the
    /// context.
    /// </summary>
    public static class Application
    {
        /// <summary>The app's context; the host sets it.</summary>
        public static Context Context { get; set; }
    }

    public class Activity : Context
    {
        public FragmentManager FragmentManager { get; }

        /// <summary>The intents started from this activity, in the order started.</summary>
        public List<Intent> StartedIntents { get; } = new List<Intent>();

        public Activity()
        {
            FragmentManager = new FragmentManager(this);
        }

        /// <summary>
        /// Only records the intent; unlike Android, no activity is started.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            StartedIntents.Add(intent);
        }

        /// <summary>
        /// Recreates the activity's fragments as the system does on rotation: each one's state is saved, a new
        /// one is made by its parameterless constructor and its dialog is built from the saved state.
        /// </summary>
        public void Recreate()
        {
            FragmentManager.Recreate();
        }
    }

    public class FragmentManager
    {
        readonly Dictionary<string, DialogFragment> fragments = new Dictionary<string, DialogFragment>();

        internal FragmentManager(Activity activity)
        {
            Activity = activity;
        }

        internal Activity Activity { get; }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        public DialogFragment FindFragmentByTag(string tag)
        {
            fragments.TryGetValue(tag, out var fragment);
            return fragment;
        }

        internal void Add(string tag, DialogFragment fragment)
        {
            fragments[tag] = fragment;
        }

        internal void Recreate()
        {
            foreach (var tag in new List<string>(fragments.Keys))
            {
                var outState = new Bundle();
                fragments[tag].OnSaveInstanceState(outState);
                var fragment = (DialogFragment)Activator.CreateInstance(fragments[tag].GetType());
                fragment.Create(this, tag, outState);
            }
        }
    }

    public class FragmentTransaction
    {
        internal FragmentTransaction(FragmentManager manager)
        {
            Manager = manager;
        }

        internal FragmentManager Manager { get; }
    }

    public class DialogFragment
    {
        public Activity Activity { get; private set; }

        public bool Cancelable { get; set; } = true;

        public Dialog Dialog { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog();
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        /// <summary>
        /// Unlike Android, which builds the dialog later after the transaction commits, this stub
        /// calls OnCreateDialog at once inside Show.
        /// </summary>
        public void Show(FragmentTransaction transaction, string tag)
        {
            Create(transaction.Manager, tag, null);
        }

        internal void Create(FragmentManager manager, string tag, Bundle savedInstanceState)
        {
            Activity = manager.Activity;
            Dialog = OnCreateDialog(savedInstanceState);
            manager.Add(tag, this);
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }
    }

    public class Dialog
    {
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<DialogButtonType, Button> buttons = new Dictionary<DialogButtonType, Button>();

        public string Message { get; private set; }

        public bool IsCancelable { get; private set; } = true;

        public Button GetButton(DialogButtonType whichButton)
        {
            buttons.TryGetValue(whichButton, out var button);
            return button;
        }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.IsCancelable = cancelable;
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return SetButton(DialogButtonType.Negative, text, handler);
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return SetButton(DialogButtonType.Positive, text, handler);
            }

            Builder SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[which] = new Button(text, () => handler?.Invoke(dialog, new DialogClickEventArgs(which)));
                return this;
            }

            /// <summary>
            /// Unlike Android, which makes a new AlertDialog on each Create, this stub returns the
            /// same instance every time.
            /// </summary>
            public AlertDialog Create()
            {
                return dialog;
            }
        }
    }
}
