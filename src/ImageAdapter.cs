/*
 * Feeds a list view of photo thumbnails. For each position, GetView reuses or creates an ImageView
 * and decodes the file at the photo's path at a reduced sample size. It shows the result as a 160
 * by 160 bitmap and tints it by the photo's sending state. Positions index the list given to the
 * constructor directly.
 */
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace AlneZa{
    public class ImageAdapter : BaseAdapter<Photo>
    {
        private Activity context;
        private List<Photo> lesPhotos;

        public ImageAdapter(Activity context, List<Photo> items) : base ()
        {
            this.context = context;
            this.lesPhotos = items;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Photo this[int position]
        {
            get { return lesPhotos[position]; }
        }

        public override int Count
        {
            get { return lesPhotos.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Photo photo = lesPhotos[position];

            ImageView imageView = (ImageView)convertView;
            if (imageView == null)
            {
                imageView = new ImageView(context);
            }

            // A missing file returns the view emptied, since a recycled view may still show an
            // earlier photo and tint.
            if (File.Exists(photo.Path))
            {
                // A first pass with InJustDecodeBounds reads only the image size, without
                // allocating pixels.
                BitmapFactory.Options options = new BitmapFactory.Options();
                options.InJustDecodeBounds = true;
                BitmapFactory.DecodeFile(photo.Path, options);

                int imageWidth = options.OutWidth;
                int imageHeight = options.OutHeight;
                // The sample size is the smaller of the two integer ratios to the preference
                // limits. For example, a 4000 by 3000 image with limits of 800 by 600 gives min(5,
                // 5) = 5. An image smaller than a limit gives 0, which decodes at full size.
                int sampleSize = System.Math.Min(imageWidth / AppPreferences.ImgMaxWidth, imageHeight / AppPreferences.ImgMaxHeight);
                options.InJustDecodeBounds = false;
                options.InSampleSize = sampleSize;
                Bitmap file = BitmapFactory.DecodeFile(photo.Path, options);
                // Once the scaled thumbnail is set, the decoded bitmap is recycled and disposed to
                // free its memory.
                if (file != null)
                {
                    imageView.SetImageBitmap(Bitmap.CreateScaledBitmap(file, 160, 160, false));
                    file.Recycle();
                    file.Dispose();
                    file = null;
                }
            }
            else
            {
                imageView.SetImageBitmap(null);
                imageView.ClearColorFilter();
                return imageView;
            }

            // Both tints use alpha 155 in SrcAtop mode, so they cover only the image's own pixels.
            // Other states clear the filter, because a recycled view keeps its last one.
            switch (photo.TheSendingState)
            {
                case Photo.SendingState.ListenToSend:
                    Color colorListenToSend = Color.Argb(155, 200, 100, 100);
                    imageView.SetColorFilter(colorListenToSend, PorterDuff.Mode.SrcAtop);
                    break;
                case Photo.SendingState.Sending:
                    Color colorSending = Color.Argb(155, 185, 185, 185);
                    imageView.SetColorFilter(colorSending, PorterDuff.Mode.SrcAtop);
                    break;
                default:
                    imageView.ClearColorFilter();
                    break;
            }

            imageView.SetScaleType(ImageView.ScaleType.CenterCrop);
            imageView.SetAdjustViewBounds(true);

            return imageView;
        }
    }
}
