/*
 * View-model base that exposes an observable IsBusy flag and a generated Title property, both
 * raising change notifications through ObservableValidator.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DordaZo.ViewModel
{
    public partial class IAsyncDisposable : ObservableValidator
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        [ObservableProperty]
        string title;
    }
}
