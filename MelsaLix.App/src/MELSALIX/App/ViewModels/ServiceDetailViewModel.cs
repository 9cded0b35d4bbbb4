using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Eonevpn.Core.API;
using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using MELSALIX.App.Navigation;
using MELSALIX.App.Services.Interface;
using MELSALIX.App.Utils;
using MELSALIX.App.Views;
using MELSALIX.App.Views.MessageBox;

namespace MELSALIX.App.ViewModels
{
    /// <summary>
    /// Represents the view model for the detail page of a single service, managing its connection state and actions.
    /// </summary>
    /// <remarks>The ServiceDetailViewModel class supports property change notifications and provides commands
    /// for connecting, disconnecting, selecting a protocol and opening the service's web pages.</remarks>
    public class ServiceDetailViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Guards Dispose so a second call does not stop the timer or close dialogs again.
        /// </summary>
        private bool _disposed = false;
        private readonly ServiceClient _serviceClient;
        readonly IDialogService _dialogService;
        private ConnectingBox? _connectingBox;
        private DisConnectingBox? _disconnectingBox;
        /// <summary>
        /// Set before any dialog or background work and cleared in every exit path, so repeated
        /// connect clicks are ignored while one attempt is in flight.
        /// </summary>
        private bool _isConnectTry;
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so TimerTick can set bound properties directly.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Taken from the connection library when connected; while null the timer keeps showing
        /// 00:00:00.
        /// </summary>
        private DateTime? _startTime;
        private string _subId;
        private ServiceItemModel _service;
        private bool _isConnected;
        /// <summary>
        /// Starts true so the view shows the disconnected state before any status has been
        /// received.
        /// </summary>
        private bool _isDisConnected = true;
        private string _connectStatus;
        private string _pubIp;
        private string _connectedTime;
        /// <summary>
        /// PPTP is used until the user picks a protocol or one is taken from the live session for
        /// this service.
        /// </summary>
        private VPNProtocol _selectedProtocol = VPNProtocol.PPTP;
        private Visibility _isBackBtnEnabled;
        private bool _isExpired = false;
        private Visibility _ipChangeVisibility = Visibility.Collapsed;
        private Visibility _serviceExtendVisibility = Visibility.Collapsed;
        private Visibility _remainTimesVisibility = Visibility.Collapsed;

        /// <summary>
        /// Gets the command to refresh connection status information.
        /// </summary>
        public ICommand RefreshCommand { get; }
        
        /// <summary>
        /// Gets the command to initiate a connection when invoked.
        /// </summary>
        public ICommand ConnectCommand { get; }
        
        /// <summary>
        /// Gets the command to initiate disconnection when executed.
        /// </summary>
        public ICommand DisconnectCommand { get; }

        /// <summary>
        /// Gets the command to connect to the network when invoked.
        /// </summary>
        public ICommand CommonConnectCommand { get; }

        /// <summary>
        /// Gets the command that selects a protocol when invoked.
        /// </summary>
        public ICommand SelectProtocolCommand { get; }

        /// <summary>
        /// Gets the command that handles navigation back to the previous screen.
        /// </summary>
        public ICommand BackCommand { get; }

        /// <summary>
        /// Gets the command to initiate an IP address change operation.
        /// </summary>
        public ICommand IpChangeCommand { get; }

        /// <summary>
        /// Gets the command that is executed to extend the current service.
        /// </summary>
        public ICommand ServiceExtendCommand { get; }

        /// <summary>
        /// Gets the command that initiates the service application process.
        /// </summary>
        public ICommand ServiceApplyCommand { get; }

        /// <summary>
        /// Gets the ServiceItem representing the service details.
        /// </summary>
        public ServiceItemModel Service
        {
            get => _service;
            set => SetProperty(ref _service, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the resource is connected.
        /// </summary>True if the resource is connected; otherwise, false.
        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the resource is disconnected.
        /// </summary>True if the resource is disconnected; otherwise, false.
        public bool IsDisConnected
        {
            get => _isDisConnected;
            set => SetProperty(ref _isDisConnected, value);
        }

        /// <summary>
        /// Gets or sets the selected VPN protocol.
        /// </summary>
        public VPNProtocol SelectedProtocol
        {
            get => _selectedProtocol;
            set => SetProperty(ref _selectedProtocol, value);
        }

        /// <summary>
        /// Gets or sets the status message that indicates the current connection state.
        /// </summary>
        public string ConnectStatus
        {
            get => _connectStatus;
            set => SetProperty(ref _connectStatus, value);
        }

        /// <summary>
        /// Gets or sets the public IP address associated with the instance.
        /// </summary>
        public string PubIp
        {
            get => _pubIp;
            set => SetProperty(ref _pubIp, value);
        }

        /// <summary>
        /// Gets or sets the connected time, in a string.
        /// </summary>
        public string ConnectedTime
        {
            get => _connectedTime;
            set => SetProperty(ref _connectedTime, value);
        }

        /// <summary>
        /// Gets or sets the visibility of the back button.
        /// </summary>Visibility.Collapsed if the member type is 'sub', otherwise, Visibility.Visible.
        public Visibility IsBackBtnEnabled
        {
            get => _isBackBtnEnabled;
            set => SetProperty(ref _isBackBtnEnabled, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the service has expired.
        /// </summary>True if expired, otherwise, false.
        public bool IsExpired
        {
            get => _isExpired;
            set
            {
                // SetProperty returns true only when the value actually changed, so the two
                // computed visibilities are re-notified only then.
                if(SetProperty(ref _isExpired, value))
                {
                    OnPropertyChanged(nameof(ConnectVisibility));
                    OnPropertyChanged(nameof(ApplyVisibility));
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the IP change
        /// </summary>Visibility.Visible if static, otherwise, Visibility.Collapsed.
        public Visibility IpChangeVisibility
        {
            get => _ipChangeVisibility;
            set => SetProperty(ref _ipChangeVisibility, value);
        }

        /// <summary>
        /// Gets or sets the visibility of the service extend
        /// </summary>Visibility.Visible if normal payment, otherwise, Visibility.Collapsed.
        public Visibility ServiceExtendVisibility
        {
            get => _serviceExtendVisibility;
            set => SetProperty(ref _serviceExtendVisibility, value);
        }

        /// <summary>
        /// Gets the visibility of the connect button
        /// </summary>Visibility.Visible if not expired, otherwise, Visibility.Collapsed.
        public Visibility ConnectVisibility
        {
            get => IsExpired ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Gets the visibility of the apply button
        /// </summary>Visibility.Visible if expired, otherwise, Visibility.Collapsed.
        public Visibility ApplyVisibility
        {
            get => IsExpired ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Gets or sets the visibility of remaining times.
        /// </summary>Visible if not expired and 'normal payment', otherwise, Collapsed.
        public Visibility RemainTimesVisibility
        {
            get => _remainTimesVisibility;
            set => SetProperty(ref _remainTimesVisibility, value);
        }

        /// <summary>
        /// Gets a value indicating whether the current user is subscribed.
        /// </summary>True if the user is subscribed, otherwise, false.
        public bool IsSub
        {
            get
            {
                // Settings are loaded again on every read, so the value follows the stored member
                // type rather than a cached one.
                var storedData = SecureSettings.Load();
                return storedData.MemberType == "sub";
            }
        }

        /// <summary>
        /// Initializes a new instance of the ServiceDetailViewModel class.
        /// </summary>
        /// <remarks>This constructor sets up the initial state for the view model, including default
        /// values for VPN connection properties and the back button visibility based on the member's subscription
        /// status.</remarks>
        public ServiceDetailViewModel(string subId, IDialogService dialogService)
        {
            _subId = subId;
            _serviceClient = new ServiceClient();
            _dialogService = dialogService;

            // Exceptions inside LoadService are caught and logged there, so the async lambda does
            // not surface them.
            RefreshCommand = new RelayCommand(async _ => await LoadService());
            ConnectCommand = new RelayCommand(_ => OnConnect());
            DisconnectCommand = new RelayCommand(_ => OnDisconnect());
            CommonConnectCommand = new RelayCommand(_ => OnCommonConnect());
            // Non-string command parameters are ignored and leave the current protocol unchanged.
            SelectProtocolCommand = new RelayCommand(param =>
            {
                if (param is string protocol)
                    OnProtocolSelected(protocol);
            });
            BackCommand = new RelayCommand(async _ => await OnBackAsync());
            IpChangeCommand = new RelayCommand(_ => OnIpChange());
            ServiceExtendCommand = new RelayCommand(_ => OnServiceExtend());
            ServiceApplyCommand = new RelayCommand(_ => OnServiceApply());

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Unhooked in Dispose, together with Stop, so a disposed view model no longer receives
            // ticks.
            _timer.Tick += TimerTick;

            // Matches the text and time set by SetStatusDisconnected, so the first render agrees
            // with the disconnected state.
            ConnectStatus = "접속해제";
            ConnectedTime = "00:00:00";

            var storedData = SecureSettings.Load();
            // Members of type "sub" get no back button; every other member type sees it.
            IsBackBtnEnabled = storedData.MemberType != "sub"
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Besides building the item, this sets IsExpired and RemainTimesVisibility, so calling it
        /// changes the view state as well.
        /// </summary>
        private ServiceItemModel Map(Service s)
        {
            IsExpired = DateUtils.IsExpired(s.EndDate);

            var serviceItem = new ServiceItemModel
            {
                IsConnected = ConvertUtils.IsConnection(s.ConnectType),
                SubId = s.SubId
            };
            
            // An expired service is shown as unused: types come from empty codes and every text
            // field is "-".
            if (IsExpired)
            {
                serviceItem.IsUsed = false;
                serviceItem.SrvType = ConvertUtils.ToServiceType("");
                serviceItem.PayType = ConvertUtils.ToPayType("");
                serviceItem.PubIp = "-";
                serviceItem.RemainTimes = "-";
                serviceItem.EndDate = "-";
            }
            else
            {
                serviceItem.IsUsed = s.SrvType != null;
                serviceItem.SrvType = ConvertUtils.ToServiceType(s.SrvType);
                serviceItem.PayType = ConvertUtils.ToPayType(s.PayType);
                serviceItem.PubIp = s.PubIp ?? "-";
                // Remaining time and a formatted end date exist only for "일반 결제"; other pay types
                // show "-" and the text "정기 결제" instead.
                serviceItem.RemainTimes = serviceItem.PayType.Equals("일반 결제") ? DateUtils.GetRemainTime(s.EndDate) : "-";
                serviceItem.EndDate = serviceItem.PayType.Equals("일반 결제") ? DateUtils.ToFormat(s.EndDate, "yyyy-MM-dd") : "정기 결제";
            }
            
            // Visible only for a current "일반 결제" service, in line with the RemainTimes text above.
            RemainTimesVisibility = !IsExpired && serviceItem.PayType.Equals("일반 결제") ? Visibility.Visible
                : Visibility.Collapsed;
            
            return serviceItem;
        }

        /// <summary>
        /// While subscribed, the singleton connection holds a reference to this view model; Dispose
        /// removes it through UnSubscribeEvents.
        /// </summary>
        public void SubscribeEvents()
        {
            VpnConnection.Instance.OnStatusChanged += OnVpnStatusChanged;
        }

        public void UnSubscribeEvents()
        {
            VpnConnection.Instance.OnStatusChanged -= OnVpnStatusChanged;
        }

        public async Task LoadService()
        {
            try
            {
                // Both buttons are hidden first so a failed or partial load does not leave the
                // buttons of the previous state showing.
                IpChangeVisibility = Visibility.Collapsed;
                ServiceExtendVisibility = Visibility.Collapsed;

                ObjectResponse<Service>? res = await _serviceClient.GetServiceDetail(_subId);
                // When the response carries no data, the previous Service is kept.
                if (res?.Data != null)
                {
                    Service = Map(res.Data);
                }

                // When the live session belongs to this service, the protocol and IP shown follow
                // that session.
                if(VpnConnection.Instance?.Session?.SubId == Service.SubId)
                {
                    OnProtocolSelected(VpnConnection.Instance.Session.Protocol.ToString());
                    PubIp = Service.PubIp;
                }
                else
                {
                    PubIp = Service.SrvType.Equals("고정 IP") ? Service.PubIp : "-";
                }
                // Replays the current connection status so the view matches the real state at load
                // time without waiting for the next event.
                OnVpnStatusChanged(this, (VpnConnection.Instance.ConnectProgress, VpnConnection.Instance?.Session));

                // IP change is offered for "고정 IP" under either pay type; extending is offered
                // only for "일반 결제".
                if(Service.PayType.Equals("정기 결제") && Service.SrvType.Equals("고정 IP"))
                {
                    IpChangeVisibility = Visibility.Visible;
                }

                if (Service.PayType.Equals("일반 결제"))
                {
                    ServiceExtendVisibility = Visibility.Visible;
                    if (Service.SrvType.Equals("고정 IP"))
                    {
                        IpChangeVisibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the properties keep whatever values they had before.
                LogManager.Instance.Log("Error loading services: " + ex.Message);
            }
        }

        /// <summary>
        /// Initiates a connection to the specified resource and updates the UI based on the connection result.
        /// </summary>
        private void OnConnect()
        {
            // Ignored while no usable service is loaded, while an attempt is running, or while the
            // library is reconnecting.
            if (Service == null || !Service.IsUsed || _isConnectTry || VpnConnectionStatus.ReConnecting.Equals(VpnConnection.Instance.ConnectProgress))
            {
                return;
            }
            _isConnectTry = true;

            // 1. 이미 연결된 상태의 중복 접속 방지
            if (VpnConnection.Instance.IsConnected)
            {
                // The user must confirm before the current session is replaced; cancelling clears
                // the flag so a later click works.
                if (!_dialogService.ShowConfirm(VpnConnection.Instance.Session.SubId, Constants.AppConstants.PopupMessages.DulicateConnect))
                {
                    _isConnectTry = false;
                    return; // 사용자가 취소한 경우 종료
                }
            }

            // Anything other than the exact text "고정 IP" is connected as dynamic.
            SrvTypeCode srvType = SrvTypeCode.Dynamic;
            if("고정 IP".Equals(Service.SrvType))
            {
                srvType = SrvTypeCode.Static;
            }

            // The box is opened before the background task; it is closed by HandleVpnState on a
            // final status, or by the catch below on failure.
            _connectingBox = _dialogService.ConnectingBox();
            Task.Run(async () =>
            {
                try
                {
                    // 2. 라이브러리를 통한 실제 연결 수행
                    bool success = await VpnConnection.Instance.ConnectAsync(SelectedProtocol, Service.SubId, srvType);
                    // A false result takes the same cleanup path as an exception.
                    if (!success) throw new Exception();
                }
                catch
                {
                    // 3. 실패 시 UI 초기화
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _connectingBox?.Close_Box();
                        _connectingBox = null;
                    });
                }
                finally
                {
                    // Runs after success or failure, so the next attempt is always allowed once
                    // this one ends.
                    _isConnectTry = false;
                }
            });
        }

        private void OnDisconnect()
        {
            // Fire and forget: progress and the result reach the view only through OnStatusChanged
            // events.
            Task.Run(async () =>
            {
                await VpnConnection.Instance.DisconnectAsync();
            });
        }

        private void OnProtocolSelected(string protocolName)
        {
            // Matching ignores case, e.g. "openvpn" selects OpenVPN; unknown names keep the
            // current protocol.
            SelectedProtocol = protocolName switch
            {
                string p when p.Equals("OpenVPN", StringComparison.OrdinalIgnoreCase) => VPNProtocol.OpenVPN,
                string p when p.Equals("PPTP", StringComparison.OrdinalIgnoreCase) => VPNProtocol.PPTP,
                string p when p.Equals("L2TP", StringComparison.OrdinalIgnoreCase) => VPNProtocol.L2TP,
                string p when p.Equals("IKEV2", StringComparison.OrdinalIgnoreCase) => VPNProtocol.IKEV2,
                _ => SelectedProtocol
            };
        }

        /// <summary>
        /// Updates the connection status and related properties based on the specified connection state.
        /// </summary>
        /// <param name="state">The new connection status and the session it belongs to. Only states of the
        /// displayed service are handled, on the UI thread.</param>
        private void OnVpnStatusChanged(object? sender, (VpnConnectionStatus Status, VpnSessionContext Ctx) state)
        {
            // Status events of sessions for other services are ignored, so several detail views do
            // not overwrite each other.
            // A status with no session (nothing connected) belongs to no service either.
            if (Service == null || state.Ctx?.SubId != Service.SubId) return;

            // UI 스레드 확인 후 설정
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the raising thread until the handler has run on the UI thread,
                // keeping status updates in order.
                Application.Current.Dispatcher.Invoke(() => HandleVpnState(state.Status, state.Ctx));
            }
            else
            {
                HandleVpnState(state.Status, state.Ctx);
            }
        }

        private void HandleVpnState(VpnConnectionStatus status, VpnSessionContext context)
        {
            // The connecting box stays open only through Connecting and Disconnecting; any other
            // status closes it.
            if (!VpnConnectionStatus.Connecting.Equals(status) && !VpnConnectionStatus.Disconnecting.Equals(status))
            {
                _connectingBox?.Close_Box();
                _connectingBox = null;
            }

            switch (status)
            {
                case VpnConnectionStatus.Connecting:
                    SetStatusConnecting();
                    break;
                case VpnConnectionStatus.ReConnecting:
                    SetStatusConnecting(true);
                    break;
                case VpnConnectionStatus.Connected:
                    SetStatusConnected(context);
                    break;
                case VpnConnectionStatus.Disconnecting:
                    // Closed again when Disconnected arrives, or in Dispose.
                    _disconnectingBox = _dialogService.DisConnectingBox();
                    break;
                case VpnConnectionStatus.Disconnected:
                    SetStatusDisconnected();
                    _disconnectingBox?.Close_Box();
                    break;
                case VpnConnectionStatus.NetworkError:
                    SetStatusDisconnected();
                    _dialogService.ShowAlert(Constants.AppConstants.PopupMessages.NetworkError);
                    break;
                case VpnConnectionStatus.Failed:
                // Canceled resets the view like Failed, but without an alert.
                case VpnConnectionStatus.Canceled:
                    SetStatusDisconnected();
                    if (VpnConnectionStatus.Failed.Equals(status))
                    {
                        _dialogService.ShowAlert(Constants.AppConstants.PopupMessages.ConnectFailed);
                    }
                    break;
                case VpnConnectionStatus.ForceDisconnected:
                    SetStatusDisconnected();
                    _dialogService.ShowAlert(Constants.AppConstants.PopupMessages.ForceDisConnectFailed);
                    break;
            }
        }

        private void SetStatusConnecting(bool retry = false)
        {
            ConnectStatus = "접속중";
            IsConnected = false;
            IsDisConnected = false;

            // During a reconnect the timer and elapsed time keep running; only a fresh connect
            // resets them.
            if (!retry)
            {
                _timer.Stop();
                ConnectedTime = "00:00:00";
            }

            PubIp = Service.SrvType.Equals("고정 IP") ? Service.PubIp : "-";
        }

        private void SetStatusConnected(VpnSessionContext context)
        {
            ConnectStatus = "접속완료";
            IsConnected = true;
            IsDisConnected = false;

            // 타이머 시작
            _startTime = VpnConnection.Instance.LastConnectTime;
            _timer.Start();

            // A missing public IP from the session is shown as "-".
            PubIp = context.AccessInfo.Pip ?? "-";
            Service.IsConnected = true;
        }

        private void SetStatusDisconnected()
        {
            ConnectStatus = "접속해제";
            IsConnected = false;
            IsDisConnected = true;

            _timer.Stop();
            ConnectedTime = "00:00:00";

            PubIp = Service.SrvType.Equals("고정 IP") ? Service.PubIp : "-";
            Service.IsConnected = false;
        }

        private void TimerTick(object sender, EventArgs e)
        {
            if (!_startTime.HasValue)
            {
                ConnectedTime = "00:00:00";
                return;
            }
            var diff = (DateTime.Now - _startTime.Value);
            // TotalHours keeps counting past a day, e.g. 26 h 5 min 3 s shows "26:05:03" rather
            // than wrapping to "02:05:03".
            ConnectedTime = $"{((int)diff.TotalHours):D2}:{diff.Minutes:D2}:{diff.Seconds:D2}";
        }


        private async Task OnBackAsync()
        {
            if(Application.Current.MainWindow is MainWindow mainWindow)
            {
                // Goes back to the service entry page rather than to the previous history entry.
                await mainWindow.NavigateToPage(PageFactory.CreateServiceEntry(), true);
            }
        }

        private void OnIpChange()
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://service-portal.example/my/ip-change")
            { UseShellExecute = true });
        }

        /// <summary>
        /// Picks one of four pages by pay type and service type; a dynamic "일반 결제" service keeps
        /// the default page.
        /// </summary>
        private void OnServiceExtend()
        {
            string url = "https://service-portal.example/payment/dynamic-normal";
            if("정기 결제".Equals(Service.PayType))
            {
                if("고정 IP".Equals(Service.SrvType))
                {
                    url = "https://service-portal.example/payment/static-billing";
                }
                else
                {
                    url = "https://service-portal.example/payment/dynamic-billing";
                }
            }
            else
            {
                if("고정 IP".Equals(Service.SrvType))
                {
                    url = "https://service-portal.example/payment/static-normal";
                }
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true });
        }

        private void OnServiceApply()
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://service-portal.example")
            { UseShellExecute = true });
        }

        /// <summary>
        /// A single button toggles: disconnect when connected, otherwise connect.
        /// </summary>
        private void OnCommonConnect()
        {
            if(IsConnected)
            {
                OnDisconnect();
            }
            else
            {
                OnConnect();
            }
        }

        /// <summary>
        /// Repeated calls do nothing after the first.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            
            _timer.Stop();
            _timer.Tick -= TimerTick;
            UnSubscribeEvents();
            (_serviceClient as IDisposable)?.Dispose();
            _connectingBox?.Close_Box();
            _connectingBox = null;
            _disconnectingBox?.Close_Box();
            _disconnectingBox = null;
        }

    }
}
