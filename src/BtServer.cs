/*
 * Serves one phone over a Bluetooth RFCOMM serial-port service and watches the Bluetooth radio
 * going on and off. StartNotify finds the radio and SetListenStart advertises and waits. The first
 * connection stops the listener, so a second phone is refused until the link drops and
 * SetListenStart runs again. _lock guards the listener and socket fields that the radio handler,
 * the receive loop and the send path share, and _sendLock keeps each outgoing frame whole. The
 * caller learns of status changes only through the three events.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Radios;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Bt_Wpf
{
    // The phone's link: an RFCOMM serial-port service, one phone at a time. Each message either way is
    // UTF-8 text after its byte count as a 32-bit big-endian number.
    public class BtServer
    {
        public delegate void ConnectStatusHandler(string status);
        public event ConnectStatusHandler ConnectStatusEvent;

        public delegate void ReceiveHandler(string msg);
        public event ReceiveHandler ReceiveEvent;

        public delegate void BtSrvHandler(int status);
        public event BtSrvHandler BtSrvEvent;

        readonly object _lock = new object();
        readonly object _sendLock = new object();
        Radio _radio;
        RfcommServiceProvider _provider;
        StreamSocketListener _listener;
        StreamSocket _socket;
        DataWriter _writer;
        bool _bDisconnect;

        // true after the radio went off, until SetListenStart runs again
        public bool GetDisconnectStatus
        {
            get { return _bDisconnect; }
        }

        public void StartNotify()
        {
            try
            {
                // Task.Run with .Result blocks the caller until the radios are listed, while the
                // await runs on a pool thread away from any UI context. Only the first Bluetooth
                // radio is watched. With none, or on failure, _radio stays null and GetBtStatus
                // reports false.
                foreach (Radio radio in Task.Run(() => Radio.GetRadiosAsync().AsTask()).Result)
                {
                    if (radio.Kind == RadioKind.Bluetooth)
                    {
                        _radio = radio;
                        _radio.StateChanged += Radio_StateChanged;
                        break;
                    }
                }
            }
            catch
            {
                _radio = null;
            }
        }

        public bool GetBtStatus()
        {
            return _radio != null && _radio.State == RadioState.On;
        }

        private void Radio_StateChanged(Radio sender, object args)
        {
            if (sender.State == RadioState.On)
            {
                BtSrvEvent?.Invoke(1);
            }
            else
            {
                // Turning the radio off drops the listener and any phone. Disposing the socket
                // also ends the receive loop, which then raises Disconnected.
                _bDisconnect = true;
                StopListen();
                CloseLink();
                BtSrvEvent?.Invoke(0);
            }
        }

        public async void SetListenStart()
        {
            StreamSocketListener listener;
            lock (_lock)
            {
                // If it is already listening or already holds a phone, a second call does nothing.
                if (_listener != null || _socket != null)
                {
                    return;
                }
                _bDisconnect = false;
                listener = _listener = new StreamSocketListener();
            }

            try
            {
                listener.ConnectionReceived += Listener_ConnectionReceived;
                _provider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.SerialPort);
                await listener.BindServiceNameAsync(_provider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
                _provider.StartAdvertising(listener);
            }
            catch
            {
                // Clearing the fields on failure lets a later call get past the guard above and
                // retry.
                StopListen();
            }
        }

        private async void Listener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            // Stopping the listener first keeps the link to this one phone.
            StopListen();
            StreamSocket socket = args.Socket;
            lock (_lock)
            {
                _socket = socket;
                _writer = new DataWriter(socket.OutputStream);
            }
            ConnectStatusEvent?.Invoke("Client Connected");

            try
            {
                DataReader reader = new DataReader(socket.InputStream);
                while (true)
                {
                    // Each frame is a 4-byte big-endian length (DataReader's default byte order)
                    // followed by that many UTF-8 bytes, so "hi" arrives as 00 00 00 02 68 69. A
                    // short load means the phone closed the stream.
                    if (await reader.LoadAsync(4) < 4)
                    {
                        break;
                    }
                    uint size = reader.ReadUInt32();
                    if (await reader.LoadAsync(size) < size)
                    {
                        break;
                    }
                    ReceiveEvent?.Invoke(reader.ReadString(size));
                }
            }
            catch
            {
            }

            // Listening does not resume here, but both fields are now null, so SetListenStart can
            // start it again.
            CloseLink();
            ConnectStatusEvent?.Invoke("Disconnected");
        }

        public void SendMessage(string msg)
        {
            lock (_sendLock)
            {
                // The local copy lets the send finish if CloseLink clears _writer meanwhile. The
                // lock stops two callers' lengths and texts from interleaving.
                DataWriter writer = _writer;
                if (writer == null)
                {
                    return;
                }
                try
                {
                    // MeasureString counts UTF-8 bytes, not characters, so "é" is written with
                    // length 2. The call blocks until the bytes are stored, and a failed send is
                    // dropped silently.
                    writer.WriteUInt32(writer.MeasureString(msg));
                    writer.WriteString(msg);
                    writer.StoreAsync().AsTask().Wait();
                }
                catch
                {
                }
            }
        }

        public StreamSocketInformation GetSocketInformation()
        {
            StreamSocket socket = _socket;
            return socket == null ? null : socket.Information;
        }

        private void StopListen()
        {
            lock (_lock)
            {
                try
                {
                    if (_provider != null)
                    {
                        _provider.StopAdvertising();
                    }
                    if (_listener != null)
                    {
                        _listener.Dispose();
                    }
                }
                catch
                {
                }
                // These are cleared even when stopping threw, so the SetListenStart guard sees
                // nothing listening.
                _provider = null;
                _listener = null;
            }
        }

        private void CloseLink()
        {
            StreamSocket socket;
            lock (_lock)
            {
                // The socket is taken out under the lock and disposed outside it. A second call
                // finds null and does nothing.
                socket = _socket;
                _socket = null;
                _writer = null;
            }
            if (socket != null)
            {
                socket.Dispose();
            }
        }
    }
}
