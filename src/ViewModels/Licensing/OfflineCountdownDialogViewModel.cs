/*
 * Runs a dialog that counts down to the app going offline. A one-second DispatcherTimer reads the
 * remaining time from OfflineCountdownService and formats it, and when the time runs out it raises
 * RequestClose with false. Retry asks the license service to refresh and closes with true only
 * when the status comes back Activated. Sign now closes with false. The owner is expected to call
 * Dispose after closing so the timer stops ticking.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenviNex.Models.Licensing;
using RenviNex.Services.Licensing;

namespace RenviNex.ViewModels.Licensing
{
    /// <summary>« Bientôt hors-ligne », avec bouton Réessayer et compte à rebours.</summary>
    public sealed class OfflineCountdownDialogViewModel : ViewModelBase, IDisposable
    {
        private readonly ILicenseService _license;
        private readonly OfflineCountdownService _countdown;
        private readonly DispatcherTimer _uiTimer;
        private string _countdownText = "";
        private bool _isBusy;

        public event EventHandler<bool>? RequestClose;

        public OfflineCountdownDialogViewModel(ILicenseService license, OfflineCountdownService countdown, OfflineMilestone milestone)
        {
            _license = license;
            _countdown = countdown;
            Milestone = milestone;

            // A false argument means the connection was not restored; only RetryAsync passes true.
            SignNowCommand = new RelayCommand(_ => RequestClose?.Invoke(this, false));
            // Retry is disabled while a refresh is in flight, because the command's CanExecute
            // reads IsBusy.
            RetryConnectionCommand = new AsyncRelayCommand(RetryAsync, () => !IsBusy);

            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _uiTimer.Tick += (_, _) =>
            {
                RefreshCountdown();
            };
            _uiTimer.Start();
            // Runs once right away so the text is filled before the first one-second tick.
            RefreshCountdown();
        }

        public OfflineMilestone Milestone { get; }

        /// <summary>
        /// Only the Day1 milestone gets the urgent wording; every other milestone shares the softer
        /// texts.
        /// </summary>
        public string Title =>
            Milestone == OfflineMilestone.Day1 ? "Déconnexion imminente" : "Bientôt hors-ligne";

        public string Message => Milestone == OfflineMilestone.Day1
            ? "RenviNex va se fermer très bientôt faute de connexion. Si vous avez un travail " +
              "en cours, signez-le dès maintenant : à l'échéance, l'application se ferme sans " +
              "rien enregistrer."
            : "La connexion au serveur n'est pas rétablie. Pensez à signer vos documents " +
              "en cours avant l'échéance — passé ce délai, l'application se fermera.";

        public string CountdownText
        {
            get => _countdownText;
            private set { _countdownText = value; OnPropertyChanged(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; OnPropertyChanged(); }
        }

        public ICommand SignNowCommand { get; }
        public ICommand RetryConnectionCommand { get; }

        private void RefreshCountdown()
        {
            var remaining = _countdown.Remaining();
            // The minutes are the total, not wrapped at an hour: 125 s gives "02:05", and 90
            // minutes gives "90:00".
            CountdownText = remaining <= TimeSpan.Zero
                ? "00:00"
                : $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";

            if (remaining <= TimeSpan.Zero)
            {
                // Stopping the timer prevents more ticks, so the countdown raises RequestClose
                // only once.
                _uiTimer.Stop();
                RequestClose?.Invoke(this, false);
            }
        }

        private async Task RetryAsync()
        {
            IsBusy = true;
            try
            {
                // Any exception, or any status other than Activated, leaves the dialog open. The
                // finally block re-enables Retry in either case.
                var outcome = await _license.RefreshAsync(default);
                if (outcome.Status == LicenseStatus.Activated)
                    RequestClose?.Invoke(this, true);
            }
            catch { }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Only stops the timer; the Tick handler stays attached.
        /// </summary>
        public void Dispose() => _uiTimer.Stop();
    }
}
