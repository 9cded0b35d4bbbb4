using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Eonevpn.Core.API;
using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using MELSALIX.App.Navigation;
using MELSALIX.App.Utils;

namespace MELSALIX.App.ViewModels
{
    /// <summary>
    /// Provides view-model logic for managing a list of services, including loading, pagination, and refresh operations.
    /// </summary>
    /// <remarks>ServiceViewModel implements INotifyPropertyChanged to support data binding in
    /// WPF or other MVVM frameworks. All property changes raise the PropertyChanged event to update connected UI
    /// elements. This class is suitable for scenarios where service data needs to be displayed in a paginated list and
    /// supports both initial and incremental (append) loading of data.</remarks>
    public class ServiceViewModel : ObservableObject, IDisposable
    {
        private readonly ServiceClient _serviceClient;
        private bool _disposed = false;
        /// <summary>
        /// Drives the full-page loading indicator for LoadServices.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Drives the separate indicator shown while a further page is appended.
        /// </summary>
        private bool _isMoreLoading = false;
        private int _totalElements;
        private int _currentPage;
        private int _pageSize;
        private int _totalPages;
        /// <summary>
        /// Get-only, so bindings keep the same instance; it is cleared and refilled instead of
        /// being replaced.
        /// </summary>
        public ObservableCollection<ServiceItemModel> Services { get; } = new();

        public ICommand RefreshCommand { get; }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsMoreLoading
        {
            get => _isMoreLoading;
            set => SetProperty(ref _isMoreLoading, value);
        }

        public int TotalElements
        {
            get => _totalElements;
            set => SetProperty(ref _totalElements, value);
        }

        public int CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        public int TotalPages
        {
            get => _totalPages;
            set => SetProperty(ref _totalPages, value);
        }

        /// <summary>
        /// Unlike the detail mapping, an expired item leaves PayType unset and reports nothing back
        /// to the view model.
        /// </summary>
        private static ServiceItemModel Map(Service s)
        {
            bool isExpired = DateUtils.IsExpired(s.EndDate);

            var serviceItem = new ServiceItemModel
            {
                IsConnected = ConvertUtils.IsConnection(s.ConnectType),
                SubId = s.SubId
            };
            
            if (isExpired)
            {
                serviceItem.IsUsed = false;
                serviceItem.SrvType = ConvertUtils.ToServiceType("");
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
                // Non-"일반 결제" items show the text "정기 결제" in place of remaining days.
                serviceItem.RemainTimes = serviceItem.PayType.Equals("일반 결제") ? DateUtils.GetRemainDays(s.EndDate, "남은기간 ", "일") : "정기 결제";
                serviceItem.EndDate = DateUtils.ToFormat(s.EndDate, "yyyy-MM-dd");
                // Marked as expiring when the end date is reached within 3 days; only "일반 결제"
                // items are checked.
                serviceItem.IsExpiring = serviceItem.PayType.Equals("일반 결제") ? DateUtils.IsReachedIncludingNDays(s.EndDate, 3) : false;

                // The live session overrides the connection flag from the server, and the
                // connected item shows the session's public IP.
                if(VpnConnection.Instance.IsConnected)
                {
                    if (s.SubId.Equals(VpnConnection.Instance.Session?.SubId))
                    {
                        serviceItem.IsConnected = true;
                        serviceItem.PubIp = VpnConnection.Instance.Session?.AccessInfo?.Pip ?? "-";
                    }
                    else
                    {
                        serviceItem.IsConnected = false;
                        // A "유동 IP" service that is not the connected one shows no IP, since its
                        // address belongs only to a live session.
                        if (serviceItem.SrvType.Equals("유동 IP"))
                        {
                            serviceItem.PubIp = "-";
                        }
                    }
                }
                else
                {
                    serviceItem.IsConnected = false;
                    if (serviceItem.SrvType.Equals("유동 IP"))
                    {
                        serviceItem.PubIp = "-";
                    }
                }
            }
            
            return serviceItem;
        }

        public ServiceViewModel()
        {
            _serviceClient = new ServiceClient();
            // Refresh always reloads from page 1 with 20 items, whatever page was reached before.
            RefreshCommand = new RelayCommand(async _ => await LoadServices(1, 20));
        }

        /// <summary>
        /// Loads the specified page of services from the server and updates the collection according to the given page
        /// and size parameters.
        /// </summary>
        /// <param name="page">The page index of the services to load.</param>
        /// <param name="size">The number of services to retrieve per page.</param>
        public async Task LoadServices(int page, int size)
        {
            // A load already waiting for the server is let finish, so its page is not added twice.
            if (IsLoading) return;
            IsLoading = true;
            CurrentPage = page;
            PageSize = size;
            // The list is emptied before the request, so it stays empty while loading and also
            // after a failed request.
            Services.Clear();
            await LoadServicesApi(page, size);
            IsLoading = false;
        }


        /// <summary>
        /// Loads the next page of services and merges it into the existing collection.
        /// </summary>
        public async Task LoadServicesMore()
        {
            // Stops when no further page exists, e.g. TotalPages 3 and CurrentPage 3; before any
            // load TotalPages is 0, so nothing is fetched.
            if (TotalPages < CurrentPage + 1)
            {
                return;
            }

            IsMoreLoading = true;
            // The page number is advanced only once the request has succeeded, so a failed page is
            // asked for again on the next load.
            await LoadServicesApi(CurrentPage + 1, PageSize);
            IsMoreLoading = false;
        }

        private async Task LoadServicesApi(int page, int size)
        {
            try
            {
                ListResponse<Service>? res = await _serviceClient.FetchServices(page, size, "");

                // A missing response sets both counts to 0.
                TotalElements = res?.Pagination.TotalElements ?? 0;
                TotalPages = res?.Pagination.TotalPages ?? 0;

                foreach (var s in res?.Data ?? Enumerable.Empty<Service>())
                {
                    Services.Add(Map(s));
                }
                CurrentPage = page;

                // The whole list is re-sorted after every page, so appended items can move in
                // among earlier ones: used first, then connected. The LINQ ordering is stable, so
                // ties keep their server order.
                SortServicesByPriority();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("Error loading services: " + ex.Message);
            }
        }

        public void SortServicesByPriority()
        {
            var sorted = Services
                .OrderByDescending(s => s.IsUsed)
                .ThenByDescending(s => s.IsConnected)
                .ToList();

            // Clearing and re-adding raises one Reset and then an Add for each item, so bound
            // lists rebuild completely.
            Services.Clear();
            foreach (var item in sorted)
            {
                Services.Add(item);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Services.Clear();
            (_serviceClient as IDisposable)?.Dispose();
        }
    }
}
