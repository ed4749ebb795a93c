/*
 * Shows a dialog for choosing the character sequence that ends a barcode read, stored in
 * AppPreferences.BarCodeEndChar. The user either picks a preset from a spinner or ticks the
 * manual-entry box and types a sequence with regex-style escapes. When the view is built,
 * SetBarcodeEnd compares the stored value with BarcodeDelimiter.TRANSLATED_CHOICES to decide which
 * input is shown and what it holds. Save writes the spinner choice, or the unescaped typed text,
 * back to preferences. Spinner positions index DISPLAYED_CHOICES and TRANSLATED_CHOICES alike, so
 * the two arrays must stay in the same order.
 */
using System;
using System.Text.RegularExpressions;

using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;

using AlneZa.Utils;

namespace AlneZa
{
    public class BarcodeEndDialog : DialogFragment
    {
        private AppCompatCheckBox checkBoxSaisieManuelle;
        private Button buttonSave;
        private Button buttonCancel;
        private AppCompatEditText editTextBarcodeEnd;
        private AppCompatSpinner spinnerBarcodeEnd;

        /// <summary>
        /// Création du fragment, utilise <c>BarcodeEndDialog.NewInstance(Bundle bundle)</c>.
        /// </summary>
        public static BarcodeEndDialog NewInstance(Bundle bundle)
        {
            // The bundle becomes the fragment's Arguments unchanged; the dialog reads its state
            // from AppPreferences, so a null bundle works.
            var fragment = new BarcodeEndDialog
            {
                Arguments = bundle
            };
            return fragment;
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            View view = inflater.Inflate(Resource.Layout.barcode_end_dialog, container, false);

            checkBoxSaisieManuelle = view.FindViewById<AppCompatCheckBox>(Resource.Id.checkBox_saisie_manuelle);
            // The handler is attached before SetBarcodeEnd sets Checked. SetBarcodeEnd also sets
            // both visibilities itself, so the screen is right whether or not the event fires.
            checkBoxSaisieManuelle.CheckedChange += CheckBoxSaisieManuelle_CheckedChange;

            spinnerBarcodeEnd = view.FindViewById<AppCompatSpinner>(Resource.Id.spinner_bc_end);
            // The spinner shows the display labels, but a selected position i is saved as
            // TRANSLATED_CHOICES[i].
            ArrayAdapter<string> adapter = new ArrayAdapter<string>(Activity, Resource.Layout.spinner_body, BarcodeDelimiter.DISPLAYED_CHOICES);
            adapter.SetDropDownViewResource(Resource.Layout.spinner_body);
            spinnerBarcodeEnd.Adapter = adapter;

            editTextBarcodeEnd = view.FindViewById<AppCompatEditText>(Resource.Id.editText_bc_end);

            // Must run after the spinner adapter and the edit text exist, because it selects a
            // spinner position or fills the text field.
            SetBarcodeEnd();

            buttonSave = view.FindViewById<Button>(Resource.Id.buttonSave);
            buttonSave.Click += ButtonSave_Click;
            buttonCancel = view.FindViewById<Button>(Resource.Id.buttonCancel);
            buttonCancel.Click += ButtonCancel_Click;
            return view;
        }

        private void SetBarcodeEnd()
        {
            // The first preset equal to the stored value wins. For example, a stored value equal
            // to TRANSLATED_CHOICES[1] selects spinner position 1, unticks manual entry and hides
            // the text field.
            for (int i = 0; i < BarcodeDelimiter.TRANSLATED_CHOICES.Length; i++)
            {
                if (AppPreferences.BarCodeEndChar == BarcodeDelimiter.TRANSLATED_CHOICES[i])
                {
                    checkBoxSaisieManuelle.Checked = false;
                    spinnerBarcodeEnd.SetSelection(i);
                    editTextBarcodeEnd.Visibility = ViewStates.Gone;
                    spinnerBarcodeEnd.Visibility = ViewStates.Visible;
                    return;
                }
            }

            checkBoxSaisieManuelle.Checked = true;
            spinnerBarcodeEnd.Visibility = ViewStates.Gone;
            editTextBarcodeEnd.Visibility = ViewStates.Visible;
            // With no preset match, Regex.Escape makes control characters visible as escapes, so a
            // stored carriage return shows as \r. Save applies Regex.Unescape to turn the text
            // back.
            editTextBarcodeEnd.Text = Regex.Escape(AppPreferences.BarCodeEndChar);
        }

        /// <summary>
        /// Only switches which input is visible; nothing is saved until the Save button.
        /// </summary>
        private void CheckBoxSaisieManuelle_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (e.IsChecked)
            {
                spinnerBarcodeEnd.Visibility = ViewStates.Gone;
                editTextBarcodeEnd.Visibility = ViewStates.Visible;
            }
            else
            {
                editTextBarcodeEnd.Visibility = ViewStates.Gone;
                spinnerBarcodeEnd.Visibility = ViewStates.Visible;
            }
        }

        private void ButtonSave_Click(object sender, EventArgs e)
        {
            if (checkBoxSaisieManuelle.Checked)
            {
                try
                {
                    // Regex.Unescape turns typed escapes into real characters, so typing \r\n
                    // stores a carriage return followed by a line feed. A malformed escape, such
                    // as a lone trailing backslash, throws ArgumentException.
                    AppPreferences.BarCodeEndChar = System.Text.RegularExpressions.Regex.Unescape(editTextBarcodeEnd.Text);
                }
                catch (ArgumentException)
                {
                    Toast.MakeText(Activity, "Caractère de fin invalide.", ToastLength.Short).Show();
                    // On invalid text the dialog stays open so the user can correct it.
                    return;
                }
            }
            else if (spinnerBarcodeEnd.SelectedItemPosition >= 0 && spinnerBarcodeEnd.SelectedItemPosition < BarcodeDelimiter.TRANSLATED_CHOICES.Length)
            {
                // The bounds check rejects -1, which is what the spinner reports with no
                // selection, and any position past the end of the translated array.
                AppPreferences.BarCodeEndChar = BarcodeDelimiter.TRANSLATED_CHOICES[spinnerBarcodeEnd.SelectedItemPosition];
            }
            else
            {
                Toast.MakeText(Activity, "Aucun élément n'est sélectionné.", ToastLength.Short).Show();
                return;
            }

            // Reached only after a value was written; every failure path returned earlier without
            // dismissing.
            Toast.MakeText(Activity, "Modifications enregistrées.", ToastLength.Short).Show();
            Dismiss();
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Dismiss();
        }
    }
}
