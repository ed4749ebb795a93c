/*
 * Fills a list of parcel rows, each showing a barcode plus a label and color taken from the
 * parcel's state. GetView reuses the recycled row when there is one and otherwise inflates
 * element_expedition_colis. Positions index the constructor's list directly.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.Views;
using Android.Widget;

namespace AlneZa
{
    class ListCodesBarresAdapter : BaseAdapter<Colis>
    {
        private List<Colis> items;
        private Activity context;

        public ListCodesBarresAdapter(Activity context, List<Colis> items) : base ()
        {
            this.context = context;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            // Row ids are positions, so an id follows the slot and not the parcel when the list
            // changes.
            return position;
        }

        public override Colis this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Colis colis = items[position];
            View view = convertView;

            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.element_expedition_colis, null);
            }

            TextView textCodeBarre = view.FindViewById<TextView>(Resource.Id.textViewCodeBarre);
            textCodeBarre.Text = colis.CodeBarre;

            TextView textEtat = view.FindViewById<TextView>(Resource.Id.textViewEtat);
            // Each of the four named states sets both the label and the barcode color, overwriting
            // whatever a recycled row showed. Not scanned gives an empty label in light gray,
            // present gives black, and missing and dispute both give red. Any other value leaves
            // the row's previous label and color.
            switch (colis.Etat) {
                case Colis.EtatColis.NonScanne:
                    textEtat.Text = string.Empty;
                    textCodeBarre.SetTextColor(Android.Graphics.Color.LightGray);
                    break;
                case Colis.EtatColis.Present:
                    textEtat.Text = "Scanné";
                    textCodeBarre.SetTextColor(Android.Graphics.Color.Black);
                    break;
                case Colis.EtatColis.Absent:
                    textEtat.Text = "Manquant";
                    textCodeBarre.SetTextColor(Android.Graphics.Color.Red);
                    break;
                case Colis.EtatColis.Litige:
                    textEtat.Text = "Litige";
                    textCodeBarre.SetTextColor(Android.Graphics.Color.Red);
                    break;
                default:
                    break;
            }

            return view;
        }
    }
}
