/*
 * Settings screen for scanning hardware. It finds Bluetooth devices and connects to one, toggles
 * camera scanning, opens the system location settings and, from the menu, opens the barcode-end
 * dialog. One BluetoothReceiver is registered for four broadcast actions, and its events drive
 * this activity: found devices fill a list, discovery start and end relabel the search button, and
 * a bond reaching Bonded starts the connection. FoundDevices and the list adapter are filled in
 * the same order, so a tapped row position selects the matching device.
 */
using System.Collections.Generic;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace AlneZa
{
    [Activity(Label = "Configuration", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
        Theme = "@style/AppTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ConfigurationActivity : MasterActivity
    {
        /// <summary>
        /// Kept in the same order as the entries in ListAdapterD, so ListDiscovery_ItemClick can
        /// use the row position directly as an index.
        /// </summary>
        List<BluetoothDevice> FoundDevices = new List<BluetoothDevice>();
        private Button buttonGPS;
        private Button buttonCamera;
        private Button buttonActiverBt;
        private Button buttonRechercher;
        private ListView listDiscovery;
        /// <summary>
        /// Used to start and cancel discovery and to read bonded devices. ButtonRechercher_Click
        /// checks the on/off state through BluetoothManager instead.
        /// </summary>
        private BluetoothAdapter _adapter;
        private BluetoothReceiver rec;
        private ArrayAdapter ListAdapterD;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.settings);

            _adapter = BluetoothAdapter.DefaultAdapter;

            buttonRechercher = this.FindViewById<Button>(Resource.Id.buttonRechercher);
            buttonRechercher.Click += ButtonRechercher_Click;
            buttonGPS = this.FindViewById<Button>(Resource.Id.buttonGPS);
            buttonGPS.Click += ButtonGPS_Click;
            buttonActiverBt = this.FindViewById<Button>(Resource.Id.buttonActiverBt);
            buttonActiverBt.Click += ButtonActiverBt_Click;
            buttonCamera = this.FindViewById<Button>(Resource.Id.buttonCamera);
            buttonCamera.Click += ButtonCamera_Click;

            // One receiver instance is registered under four separate filters. The single
            // UnregisterReceiver call in OnDestroy removes all of its registrations.
            rec = new BluetoothReceiver();

            rec.DeviceFound += Rec_DeviceFound;
            RegisterReceiver(rec, new IntentFilter(BluetoothDevice.ActionFound));

            rec.DiscoveryStarted += Rec_DiscoveryStarted;
            RegisterReceiver(rec, new IntentFilter(BluetoothAdapter.ActionDiscoveryStarted));

            rec.DiscoveryFinished += Rec_DiscoveryFinished;
            RegisterReceiver(rec, new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished));

            rec.BondStateChanged += Rec_BondStateChanged;
            RegisterReceiver(rec, new IntentFilter(BluetoothDevice.ActionBondStateChanged));

            listDiscovery = FindViewById<ListView>(Resource.Id.listDiscovery);
            ListAdapterD = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1);
            listDiscovery.Adapter = ListAdapterD;
            listDiscovery.ItemClick += ListDiscovery_ItemClick;
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Refreshed on every resume so the camera button reflects the current
            // App.useCameraToScan flag.
            SetButtonCameraBackground();
        }

        protected override void OnDestroy()
        {
            // Handlers are detached before unregistering, so the receiver no longer refers to this
            // destroyed activity.
            if (rec != null)
            {
                rec.DeviceFound -= Rec_DeviceFound;
                rec.DiscoveryStarted -= Rec_DiscoveryStarted;
                rec.DiscoveryFinished -= Rec_DiscoveryFinished;
                rec.BondStateChanged -= Rec_BondStateChanged;
                UnregisterReceiver(rec);
            }
            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.configure_options_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Resource.Id.action_delimiteur)
            {
                ShowBarcodeEndDialog();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Any dialog already shown under the same tag is removed in the same transaction, so only
        /// one delimiter dialog exists at a time. AddToBackStack lets Back close it.
        /// </summary>
        private void ShowBarcodeEndDialog()
        {
            AndroidX.Fragment.App.FragmentTransaction fragmentTransaction = SupportFragmentManager.BeginTransaction();
            AndroidX.Fragment.App.Fragment prev = SupportFragmentManager.FindFragmentByTag("bc_end_dialog");
            if (prev != null)
            {
                fragmentTransaction.Remove(prev);
            }

            fragmentTransaction.AddToBackStack(null);

            BarcodeEndDialog fragment = BarcodeEndDialog.NewInstance(null);
            fragment.Show(fragmentTransaction, "bc_end_dialog");
        }

        private void ButtonCamera_Click(object sender, System.EventArgs e)
        {
            // A red button labelled "stop using" means camera scanning is on; green means it is
            // off.
            App.useCameraToScan = !App.useCameraToScan;
            SetButtonCameraBackground();
        }

        private void SetButtonCameraBackground()
        {
            if (App.useCameraToScan)
            {
                buttonCamera.Text = "Ne plus utiliser la caméra";
                buttonCamera.SetBackgroundResource(Resource.Drawable.btnRougeSelector);
            }
            else
            {
                buttonCamera.Text = "Utiliser la caméra";
                buttonCamera.SetBackgroundResource(Resource.Drawable.btnVerteSelector);
            }
        }

        private void ButtonActiverBt_Click(object sender, System.EventArgs e)
        {
            BluetoothManager bm = (BluetoothManager)Application.Context.GetSystemService(Application.BluetoothService);
            // Only asks the adapter to turn on. The result is not checked; the search button tests
            // the adapter state before it scans.
            bm.Adapter.Enable();
        }

        private void ButtonGPS_Click(object sender, System.EventArgs e)
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            StartActivity(intent);
        }

        private void ListDiscovery_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The current scan service and Bluetooth link are shut down before switching device,
            // so a tap always starts from a disconnected state.
            if (App.Current.ScanService != null)
            {
                App.StopScanService();
            }

            App.DisconnectBluetooth();
            BluetoothDevice device = FoundDevices[e.Position];
            // An already bonded device is connected at once. Otherwise CreateBond starts pairing,
            // and Rec_BondStateChanged connects once the bond reaches Bonded.
            if (device.BondState == Bond.Bonded)
            {
                App.Current.ConnectToBluetoothDevice(device);
            }
            else
            {
                device.CreateBond();
            }
        }

        private void Rec_DiscoveryStarted(object sender, System.EventArgs e)
        {
            buttonRechercher.Text = "Arrêter la recherche";
        }

        private void Rec_DiscoveryFinished(object sender, System.EventArgs e)
        {
            buttonRechercher.Text = "Rechercher des périphériques";
        }

        private void Rec_DeviceFound(object sender, DeviceFoundEventArgs e)
        {
            // Nameless devices are skipped because the list shows names only, and devices
            // mid-pairing are skipped as well.
            if (e.Device == null) return;
            if (e.Device.Name == null) return;
            if (e.Device.BondState == Bond.Bonding) return;
            for (int i = 0; i < FoundDevices.Count; i++)
            {
                // A device already listed, matched by Address, has its stored object replaced but
                // gets no new row. This stops bonded devices added by GetBondedDevices from
                // appearing twice when discovery reports them.
                if (FoundDevices[i].Address == e.Device.Address)
                {
                    FoundDevices[i] = e.Device;
                    return;
                }
            }
            ListAdapterD.Add(e.Device.Name);
            FoundDevices.Add(e.Device);
        }

        private void Rec_BondStateChanged(object sender, BondStateChangedEventArgs e)
        {
            // Only the transition into Bonded triggers a connection; every other bond change is
            // ignored.
            if (e.NewState == Bond.Bonded)
            {
                App.Current.ConnectToBluetoothDevice(e.Device);
            }
        }

        // Lance ou coupe la recherche de pheripheriques
        private void ButtonRechercher_Click(object sender, System.EventArgs e)
        {
            BluetoothManager bm = (BluetoothManager)Application.Context.GetSystemService(Application.BluetoothService);
            if (bm.Adapter.State == State.On)
            {
                // The same button toggles: while discovering it cancels the search. Otherwise it
                // clears both lists together, adds bonded devices first and then starts a fresh
                // discovery.
                if (_adapter.IsDiscovering)
                {
                    _adapter.CancelDiscovery();
                }
                else
                {

                    ListAdapterD.Clear();
                    FoundDevices.Clear();
                    GetBondedDevices();
                    _adapter.StartDiscovery();
                }
            }
            else
            {
                DisplayToast("Le bluetooth doit être activé pour rechercher des périphériques", ToastLength.Long);
            }
        }

        /// <summary>
        /// Ajoute les appareils appairés à la liste des périphériques
        /// </summary>
        private void GetBondedDevices()
        {
            // The bonded set is copied into an array to index it. The loop stops at the first null
            // slot and skips unnamed devices, adding to both lists together like Rec_DeviceFound.
            BluetoothDevice[] BondedCollection = new BluetoothDevice[_adapter.BondedDevices.Count];
            _adapter.BondedDevices.CopyTo(BondedCollection, 0);
            for (int i = 0; i < _adapter.BondedDevices.Count; i++)
            {
                if (BondedCollection[i] == null) break;
                if (BondedCollection[i].Name == null) continue;
                ListAdapterD.Add(BondedCollection[i].Name);
                FoundDevices.Add(BondedCollection[i]);
            }
        }

        public override void OnBackPressed()
        {
            // Back always opens MenuActivity and finishes this screen, instead of returning to
            // whatever came before.
            Intent intent = new Intent(this, typeof(MenuActivity));
            StartActivity(intent);
            Finish();
        }
    }
}
