/*
 * Keeps the shipments waiting for validation, plus a shared note, photos and signature. Add,
 * Remove, RemoveAllUnknown and Reset raise CountChanged so listeners can refresh. Reset queues its
 * work on the main looper, so the clearing happens on the UI thread after Reset has returned.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;

namespace AlneZa
{
	public class FileDeValidation
	{
		public event EventHandler CountChanged;

		public virtual void OnCountChanged(EventArgs e)
		{
			EventHandler handler = CountChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}
		
		public int Count
		{
			get
			{
				return lesExpeditions.Count;
			}
		}

		public void Add(Expedition E)
		{
			lesExpeditions.Add(E);
			OnCountChanged(EventArgs.Empty);
		}
		
		public bool Remove(Expedition E)
		{
			// The event fires even when the shipment was not in the list, so a listener can see an
			// unchanged count.
			bool retour = lesExpeditions.Remove(E);
			OnCountChanged(EventArgs.Empty);
			return retour;
		}

		public void RemoveAllUnknown()
		{
			// The loop walks backwards so RemoveAt does not shift the indexes still to visit. An
			// empty Identifiant marks a shipment to drop, and the event fires once per removal.
			for (int a = lesExpeditions.Count - 1; a >= 0; a--)
			{
				var uneExp = lesExpeditions[a];
				if (uneExp.Identifiant.Length == 0)
				{
					lesExpeditions.RemoveAt(a);
					OnCountChanged(EventArgs.Empty);
				}
			}
		}
		
		public void Reset()
		{
			// Nothing is cleared when Reset returns; the posted block runs later on the main
			// looper.
			Handler mainHandler = new Handler(Looper.MainLooper);
			mainHandler.Post(() =>
			{
				while (Count > 0)
				{
					try
					{
						lesExpeditions.RemoveAt(0);
						OnCountChanged(EventArgs.Empty);
					}
					catch (Exception ex)
					{
					}
				}

				// The note, photos and signature are replaced with fresh empty objects. One final
				// event then fires, even if the list was already empty.
				laNote = string.Empty;
				lesPhotos = new List<Photo>();
				laSignature = new Photo();
				OnCountChanged(EventArgs.Empty);
			});
		}

		public List<Expedition> lesExpeditions = new List<Expedition>();
		public string laNote = string.Empty;
		public List<Photo> lesPhotos = new List<Photo>();
		public Photo laSignature = new Photo();
	}
}
