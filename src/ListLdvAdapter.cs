/*
 * Fills the list of waybills. Each row shows date and time, number, type, shipment count,
 * scanned/total parcels and weight. LettresVoitureActivity passes its list at construction, and
 * after each load it calls UpdateData followed by NotifyDataSetChanged on the UI thread.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;

namespace AlneZa
{
    public class ListLdvAdapter : BaseAdapter<LettreDeVoiture>
    {
        private List<LettreDeVoiture> items;
        private Android.App.Activity context;

        public ListLdvAdapter(Android.App.Activity context, List<LettreDeVoiture> items) : base ()
        {
            this.context = context;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override LettreDeVoiture this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            LettreDeVoiture ldv = items[position];
            View view = convertView;

            if (view == null){
                view = context.LayoutInflater.Inflate(Resource.Layout.element_ldv, null);
            }

            view.FindViewById<TextView>(Resource.Id.textViewDateCmr).Text = ldv.GetDate();
            view.FindViewById<TextView>(Resource.Id.textViewHeureCmr).Text = " à " + ldv.GetTime();
            view.FindViewById<TextView>(Resource.Id.textViewCmrId).Text = "n° " + ldv.CmrId;
            view.FindViewById<TextView>(Resource.Id.textViewType).Text = ldv.Type;

            view.FindViewById<TextView>(Resource.Id.textViewNbTournees).Text = "Expés : " + ldv.NbExpeditions;
            // For example, 12 scanned parcels out of 15 reads "colis : 12/15". The weight is
            // concatenated as it is, with "kg" after it.
            view.FindViewById<TextView>(Resource.Id.textViewNbColisCmr).Text = "colis : " + ldv.NbScannedPackages + "/" + ldv.NbPackages;
            view.FindViewById<TextView>(Resource.Id.textViewPoids).Text = "poids : " + ldv.Poids + "kg";

            return view;
        }

        /// <summary>
        /// Mise à jour des lettres de voiture affichées par l'adapter
        /// </summary>
        /// <param name="items">records retournés par la requete</param>
        public void UpdateData(List<LettreDeVoiture> items)
        {
            // Only the reference is replaced. Rows change on screen once NotifyDataSetChanged is
            // called, as UpdateAffichage does right after this call.
            this.items = items;
        }
    }
}
