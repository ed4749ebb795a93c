/*
 * Fills the shipment list. A shipment with an identifier gets a row with sender and recipient
 * addresses, a scanned/total parcel count and its weight, on a background chosen by IsComplete. A
 * shipment without an identifier is shown as an unknown barcode, using its first parcel's code.
 * Update swaps in a new list, and the caller must then notify the list view before it redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using AlneZa.Utils;

namespace AlneZa
{
    public class ListExpeditionsAdapter : BaseAdapter<Expedition>
    {
        private List<Expedition> items;
        private Activity context;

        public ListExpeditionsAdapter(Activity context, List<Expedition> items) : base ()
        {
            this.context = context;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Expedition this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Returns an empty row when the position is past the end, which can happen when the
            // list is replaced before a refresh.
            if (position >= Count) {
                return context.LayoutInflater.Inflate(Resource.Layout.element_liste_tournees, null);
            }

            Expedition expedition = items[position];
            View view = convertView;

            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.element_liste_tournees, null);
            }

            // An empty Identifiant marks an unrecognized barcode. Both branches set the visibility
            // of the separator and the two count views, since a recycled row may come from the
            // other branch.
            if (expedition.Identifiant.Length > 0) {
                if (expedition.IsComplete()) {
                    view.SetBackgroundResource(Resource.Drawable.boutondefaut);
                } else {
                    view.SetBackgroundResource(Resource.Drawable.boutonerreur);
                }
                view.FindViewById<TextView>(Resource.Id.textViewVilleDepart).Text =
                    expedition.AdresseExpediteur();
                view.FindViewById<TextView>(Resource.Id.textViewVilleArrivee).Text =
                    expedition.AdresseDestinataire();

                TextView textViewColis = view.FindViewById<TextView>(Resource.Id.textViewColis);
                TextView textViewPoids = view.FindViewById<TextView>(Resource.Id.textViewPoids);

                // For example, 3 of 5 parcels scanned gives "Colis : 3/5". The weight goes through
                // ValeurXML.FormatAbsoluDecimales with 3 as its second argument and gets a "kg"
                // suffix.
                textViewColis.Text = "Colis : " + expedition.ScannesCount().ToString() + "/" + expedition.Count().ToString();
                textViewPoids.Text = "Poids : " + ValeurXML.FormatAbsoluDecimales(expedition.Poids, 3) + "kg";

                view.FindViewById<View>(Resource.Id.separateurTextViews).Visibility = ViewStates.Visible;
                textViewColis.Visibility = ViewStates.Visible;
                textViewPoids.Visibility = ViewStates.Visible;
            } else {
                view.SetBackgroundResource(Resource.Drawable.boutonerreur);

                // This branch expects LesColis to hold at least one parcel; an empty list throws
                // here.
                view.FindViewById<TextView>(Resource.Id.textViewVilleDepart).Text =
                    expedition.LesColis[0].CodeBarre;
                view.FindViewById<View>(Resource.Id.separateurTextViews).Visibility = ViewStates.Gone;
                view.FindViewById<TextView>(Resource.Id.textViewVilleArrivee).Text =
                    "Code barre inconnu : appui court : actualiser, appui long : options";

                view.FindViewById<TextView>(Resource.Id.textViewColis).Visibility = ViewStates.Gone;
                view.FindViewById<TextView>(Resource.Id.textViewPoids).Visibility = ViewStates.Gone;
            }

            return view;
        }

        /// <summary>
        /// Mise à jour des expéditions affichées par l'adapter
        /// </summary>
        /// <param name="items">records retournés par la requete</param>
        public void Update(List<Expedition> items)
        {
            // Only the reference changes. Count and GetView read the new list, but nothing redraws
            // until NotifyDataSetChanged is called.
            this.items = items;
        }
    }
}
