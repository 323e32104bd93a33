/*
 * Builds an alert that shows Text and a button that opens PackageUrl through a view intent. When
 * the update is not forced, it adds a second button that only runs the OnCheckAppUpdate callback.
 * The constructor stores every setting in properties that nothing outside the class can change,
 * and OnCreateDialog reads them when the dialog is built. When the system recreates the dialog
 * (rotation, process restore), it uses the parameterless constructor, and OnCreateDialog takes
 * the settings back from the saved state; the callback can't be saved and is not restored.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Evsavel.Android.Common {
    public class UpdateDialogFragment : DialogFragment {
        public string PackageUrl { get; private set; }

        public bool ForceUpdate { get; private set; }

        public string Text { get; private set; }

        public Action OnCheckAppUpdate { get; private set; }

        /// <summary>
        /// Index 0 labels the store button. Index 1 labels the continue button and is read only
        /// when ForceUpdate is false, so a forced dialog needs just one element.
        /// </summary>
        public string[] ButtonsLabels { get; private set; }

        /// <summary>
        /// Konstruktor UpdateDialogFragment
        /// </summary>
        /// <param name="packageUrl">URL do pakietu</param>
        /// <param name="forceUpdate">Czy wymuszony update</param>
        /// <param name="text">Tekst wiadomości</param>
        /// <param name="buttonsLabels">Tablica etykiet przycisków</param> 
        /// <param name="onCheckAppUpdate">Funkcja wywoływana po wyborze sprawdzenia aktualizacji aplikacji</param>
        public UpdateDialogFragment(string packageUrl, bool forceUpdate, string text, string[] buttonsLabels, Action onCheckAppUpdate) {
            PackageUrl = packageUrl;
            ForceUpdate = forceUpdate;
            OnCheckAppUpdate = onCheckAppUpdate;
            Text = text;
            ButtonsLabels = buttonsLabels;
        }

        public UpdateDialogFragment() {
        }

        public override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);
            outState.PutString(nameof(PackageUrl), PackageUrl);
            outState.PutBoolean(nameof(ForceUpdate), ForceUpdate);
            outState.PutString(nameof(Text), Text);
            outState.PutStringArray(nameof(ButtonsLabels), ButtonsLabels);
        }

        /// <summary>
        /// Tworzenie okienka dialogowego
        /// </summary>
        /// <param name="savedInstanceState">Bundle obiekt, wymagany przez okna dialogowe</param>    
        /// <returns>Okienko dialogowe</returns>
        public override Dialog OnCreateDialog(Bundle savedInstanceState) {
            if (savedInstanceState != null) {
                PackageUrl = savedInstanceState.GetString(nameof(PackageUrl));
                ForceUpdate = savedInstanceState.GetBoolean(nameof(ForceUpdate));
                Text = savedInstanceState.GetString(nameof(Text));
                ButtonsLabels = savedInstanceState.GetStringArray(nameof(ButtonsLabels));
            }
            #region Ustawiamy tekst i przyciski na guziku
            var builder = new AlertDialog.Builder(Activity);
            builder.SetMessage(Text)
                   .SetCancelable(false)
                   .SetNegativeButton(ButtonsLabels[0], (s, e) => {
                            // For an optional update the callback runs before the store opens;
                            // when ForceUpdate is true it never runs from either button.
                            if ((!ForceUpdate) && (OnCheckAppUpdate != null)) {
                                OnCheckAppUpdate();
                            }

                            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(PackageUrl));
                            StartActivity(intent);
                   });
            // A forced update gets no second button, so the store button is the only way out of
            // the dialog.
            if (!ForceUpdate) {
                builder.SetPositiveButton(ButtonsLabels[1], (s, e) => {
                    if( OnCheckAppUpdate != null) {
                        OnCheckAppUpdate();
                    }
                });
            }
            #endregion
            return builder.Create();
        }
    }
}
