// Stand-in for the Android host's Android.App types: the members that Evsavel.Android.Common calls,
// plus what a host (the example, the tests) needs to see the dialog, tap it and read what it opened.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Android.App
{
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

        public void StartActivity(Intent intent)
        {
            StartedIntents.Add(intent);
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

        public void Show(FragmentTransaction transaction, string tag)
        {
            Activity = transaction.Manager.Activity;
            Dialog = OnCreateDialog(null);
            transaction.Manager.Add(tag, this);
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

            public AlertDialog Create()
            {
                return dialog;
            }
        }
    }
}
