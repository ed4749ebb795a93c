/*
 * Shows a dialog with three buttons over an ExpeditionDetailActivity: add a note, add a photo and
 * update the weight. OnCreateView inflates the layout and wires each button to its handler. Each
 * handler closes the dialog and then calls the matching method on the host, so the actual work
 * happens in the activity.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace AlneZa
{
    public class ExpeditionDetailDialog : DialogFragment
    {
        /// <summary>
        /// The bundle becomes the fragment's Arguments, which Android keeps and restores together
        /// with the fragment.
        /// </summary>
        public static ExpeditionDetailDialog NewInstance(Bundle bundle) {

            ExpeditionDetailDialog fragment = new ExpeditionDetailDialog { Arguments = bundle };
            return fragment;
        }

        #region vue
        Button buttonAjoutNote;
        Button buttonAjoutPhoto;
        Button buttonActuPoids;
        #endregion

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            View view = inflater.Inflate(Resource.Layout.dialog_expedition_detail, container, false);
            
            buttonAjoutNote = view.FindViewById<Button>(Resource.Id.buttonAjoutNote);
            buttonAjoutNote.Click += ButtonAjoutNote_Click;

            buttonAjoutPhoto = view.FindViewById<Button>(Resource.Id.buttonAjoutPhoto);
            buttonAjoutPhoto.Click += ButtonAjoutPhoto_Click;

            buttonActuPoids = view.FindViewById<Button>(Resource.Id.buttonActuPoids);
            buttonActuPoids.Click += ButtonActuPoids_Click;

            return view;
        }

        /// <summary>
        /// The cast requires the host to be an ExpeditionDetailActivity; any other host throws
        /// InvalidCastException here and in the two handlers below.
        /// </summary>
        private void ButtonActuPoids_Click(object sender, EventArgs e) {
            Dismiss();
            ((ExpeditionDetailActivity)Activity).ShowActuPoidsDialog();
        }

        private void ButtonAjoutPhoto_Click(object sender, EventArgs e) {
            Dismiss();
            ((ExpeditionDetailActivity)Activity).TakePicture();
        }

        private void ButtonAjoutNote_Click(object sender, EventArgs e) {
            Dismiss();
            ((ExpeditionDetailActivity)Activity).ShowAjoutNoteDialog();
        }
    }
}
