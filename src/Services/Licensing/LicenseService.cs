using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>
/// Orchestrateur principal du moteur de licence.
/// 
/// Responsabilités :
/// - Vérifier le JWT localement via <see cref="IJwtVerifier"/>.
/// - Notifier le serveur via <see cref="ILicenseApiClient"/> (check / activate /
///   demo / claim / revoke).
/// - Persister l'état via <see cref="ILicenseStorage"/>.
/// - Calculer le HWID via <see cref="IHardwareIdProvider"/>.
/// - Diagnostiquer les échecs réseau via <see cref="INetworkProbe"/>.
/// - Lancer le décompte offline / le timer 1h via <see cref="ISystemClock"/>.
/// - Appliquer les règles tamper lors de l'init.
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    private readonly IJwtVerifier _verifier;
    private readonly ILicenseApiClient _api;
    private readonly ILicenseStorage _storage;
    private readonly IHardwareIdProvider _hwid;
    private readonly ISystemClock _clock;
    private readonly INetworkProbe _networkProbe;
    private readonly object _gate = new();

    private LicenseState _state = LicenseState.Fresh();
    private string? _hwidCache;
    private System.Timers.Timer? _timer;

    public event EventHandler<LicenseState>? StateChanged;
    public event EventHandler<UpdateInfo>? UpdateInfoReceived;

    public UpdateInfo? LatestUpdate { get; private set; }

    public LicenseService(
        IJwtVerifier verifier,
        ILicenseApiClient api,
        ILicenseStorage storage,
        IHardwareIdProvider hwid,
        ISystemClock? clock = null,
        INetworkProbe? networkProbe = null)
    {
        _verifier = verifier;
        _api = api;
        _storage = storage;
        _hwid = hwid;
        // Without an injected clock or probe, the shared system instances are used.
        _clock = clock ?? SystemClock.Instance;
        _networkProbe = networkProbe ?? NetworkProbe.Instance;
    }

    public LicenseState Current
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// Computed on first use and then reused for the life of the service.
    /// </summary>
    public string HwidHash => _hwidCache ??= _hwid.Compute();

    // ------------------------------------------------------------------
    // Bootstrap + refresh
    // ------------------------------------------------------------------
    public async Task<LicenseState> BootstrapAsync(CancellationToken ct = default)
    {
        // 1. Tamper detection. Une Demo falsifiée retombe en DemoExpired ;
        //    sinon le serveur tranche immédiatement, sans grâce offline.
        if (_storage.IsTampered())
        {
            return await HandleTamperAsync(ct).ConfigureAwait(false);
        }

        var stored = _storage.Load();
        if (stored is null)
        {
            return Transition(LicenseState.Fresh());
        }

        // Bootstrap and refresh follow the same path: tamper check, load, verify, then a server
        // check.
        var claims = _verifier.TryVerify(stored.Token);
        if (claims is null)
        {
            // Signature KO : la licence stockée ne peut pas être utilisée.
            // Cas probable : signing key changé / token corrompu.
            // -> effacer et retomber en Fresh (pour ne pas empêcher un nouveau
            //    demo/activate). Sauf si on peut encore lire les claims pour
            //    tagger Demo idle.
            var fallback = _verifier.TryReadIgnoringLifetime(stored.Token);
            // An unverifiable Demo token keeps its storage and last check time. Only the non-Demo
            // path clears the store.
            if (fallback is not null && fallback.Kind == LicenseKind.Demo)
            {
                return Transition(new LicenseState(LicenseStatus.DemoExpired, fallback, null, null, stored.LastCheckAt));
            }
            _storage.Clear();
            return Transition(LicenseState.Fresh());
        }

        // Signature valide. On check maintenant serveur.
        return await ServerCheckAsync(stored, claims, ct).ConfigureAwait(false);
    }

    public async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
    {
        if (_storage.IsTampered())
        {
            return await HandleTamperAsync(ct).ConfigureAwait(false);
        }

        var stored = _storage.Load();
        if (stored is null)
        {
            return Transition(LicenseState.Fresh());
        }

        var claims = _verifier.TryVerify(stored.Token);
        if (claims is null)
        {
            var fallback = _verifier.TryReadIgnoringLifetime(stored.Token);
            if (fallback is not null && fallback.Kind == LicenseKind.Demo)
            {
                return Transition(new LicenseState(LicenseStatus.DemoExpired, fallback, null, null, stored.LastCheckAt));
            }
            _storage.Clear();
            return Transition(LicenseState.Fresh());
        }

        return await ServerCheckAsync(stored, claims, ct).ConfigureAwait(false);
    }

    private async Task<LicenseState> HandleTamperAsync(CancellationToken ct)
    {
        var tokenOnly = _storage.LoadTokenOnly();
        var claims = tokenOnly is null ? null : _verifier.TryVerify(tokenOnly);

        // Cas spécial : tamper + JWT Demo déclaré => retomber en DemoExpired.
        // Pas de "Tampered" pour Demo, on retombe Idle.
        if (tokenOnly is null || claims is null)
        {
            // Essayer quand même de lire les claims sans vérif (pour détecter Demo).
            var looseClaims = tokenOnly is null ? null : _verifier.TryReadIgnoringLifetime(tokenOnly);
            _storage.Clear();
            if (looseClaims is not null && looseClaims.Kind == LicenseKind.Demo)
            {
                return Transition(new LicenseState(LicenseStatus.DemoExpired, looseClaims));
            }
            return Transition(new LicenseState(LicenseStatus.Tampered, looseClaims));
        }

        // Only the verified token, its jti, the current HWID and a Fresh status are carried over.
        // Nothing else from the tampered record is read.
        var stored = new StoredLicense
        {
            Token = tokenOnly,
            Jti = claims.Jti,
            HwidHash = HwidHash,
            LastCheckStatus = LicenseStatus.Fresh
        };

        // Avec un JWT signature-valide mais digest mismatch, on quand même
        // pousse un /license/check. Le serveur renvoie 409 hwid_mismatch ou
        // 403 machine_*, on retombe dans le mapping normal. Sans réponse
        // exploitable du serveur, on tombe en Tampered (aucune grâce offline).
        return await ServerCheckAsync(stored, claims, ct, denyOffline: true).ConfigureAwait(false);
    }

    private async Task<LicenseState> ServerCheckAsync(
        StoredLicense stored,
        LicenseClaims claims,
        CancellationToken ct,
        bool denyOffline = false)
    {
        // A negative stored counter is sent as 0, so the server is never told a negative count.
        var sentSignatures = stored.SignaturesSinceLastCheck < 0
            ? 0
            : stored.SignaturesSinceLastCheck;

        var result = await _api.CheckAsync(stored.Jti, HwidHash, sentSignatures, ct).ConfigureAwait(false);
        if (result.Ok && result.Data is not null)
        {
            // Activé / Résultat OK : version courante valide.
            stored.LastCheckAt = _clock.NowUtc;
            stored.LastCheckStatus = LicenseStatus.Activated;
            if (result.Data.ServerTime is long st)
            {
                // Server time arrives in Unix seconds and takes precedence over local LastCheckAt
                // as the rollback reference.
                stored.LastServerTime = DateTimeOffset.FromUnixTimeSeconds(st);
            }

            // Reset compteur offline (nouveau check = grace rearmée).
            stored.OfflineUsedMinutes = 0;
            _storage.Save(stored);

            // Décrémenter atomiquement PENDANT le lock pour ne pas perdre les
            // signatures ajoutées par IncrementSignatures concurrent pendant
            // l'attente réseau (HTTP bloquant ~quelques secondes). On relit
            // le state actuel et on déduit exactement la valeur serveur.
            if (result.Data.SignaturesRecorded is long recorded && recorded > 0 && sentSignatures > 0)
            {
                // Capping at sentSignatures means signatures added during the network wait are
                // never subtracted. Example: 5 sent, 3 added meanwhile (8 on disk), server records
                // 5, so 3 remain. A server reply of 7 is still capped to 5.
                var recordedInt = (int)Math.Min(recorded, sentSignatures);
                lock (_gate)
                {
                    // Reload under the lock so the count read here includes increments made while
                    // the request was in flight.
                    var current = _storage.Load();
                    if (current is not null)
                    {
                        current.SignaturesSinceLastCheck =
                            Math.Max(0, current.SignaturesSinceLastCheck - recordedInt);
                        _storage.Save(current);
                    }
                }
            }

            if (result.Data.Update is { } upd)
            {
                LatestUpdate = upd;
                // Raised on every successful check that carries update info, not only when it
                // changes.
                UpdateInfoReceived?.Invoke(this, upd);
            }

            return Transition(new LicenseState(
                LicenseStatus.Activated,
                claims,
                result.Data.UsedSeats,
                result.Data.RemainingSeats,
                stored.LastCheckAt));
        }

        var mapped = MapTerminalStatus(result.ErrorCode);
        if (mapped is not null)
        {
            // 403 licence inactive : on persiste pour que les checks en
            // boucle soient cohérents. Pour les Demo seulement -> retomber.
            // Cette exception s'applique aussi en mode denyOffline (tamper)
            // : un token Demo serveur-rejeté retombe en Fresh,
            // pas en "Tampered" stricte.
            if (claims.Kind == LicenseKind.Demo && mapped is LicenseStatus.Paused or LicenseStatus.Expired)
            {
                _storage.Clear();
                return Transition(LicenseState.Fresh());
            }
            stored.LastCheckAt = _clock.NowUtc;
            stored.LastCheckStatus = mapped.Value;
            _storage.Save(stored);
            return Transition(new LicenseState(mapped.Value, claims, null, null, stored.LastCheckAt, result.ErrorMessage));
        }

        // Mode tamper strict : serveur n'a pas validé -> force Tampered. Aucune
        // grace offline. La demande produit : tamper => état rouge immuable.
        if (denyOffline)
        {
            return Transition(new LicenseState(LicenseStatus.Tampered, claims));
        }

        // Erreur de transport ou serveur indisponible : passage en offline.
        var cause = _networkProbe.Diagnose();
        return Transition(OfflineState(stored, claims, result.ErrorMessage, cause));
    }

    /// <summary>
    /// Codes not listed map to null, so the caller treats them as a transport failure and goes
    /// offline.
    /// </summary>
    private static LicenseStatus? MapTerminalStatus(LicenseErrorCode code)
        => code switch
        {
            LicenseErrorCode.Paused => LicenseStatus.Paused,
            LicenseErrorCode.Expired => LicenseStatus.Expired,
            LicenseErrorCode.Revoked => LicenseStatus.Revoked,
            LicenseErrorCode.MachineRevoked => LicenseStatus.MachineRevoked,
            LicenseErrorCode.MachineNotActivated => LicenseStatus.MachineNotActivated,
            LicenseErrorCode.AccessRemoved => LicenseStatus.AccessRemoved,
            _ => null
        };

    internal LicenseState OfflineState(StoredLicense stored, LicenseClaims claims,
        string? msg, OfflineCause cause)
    {
        var now = _clock.NowUtc;

        // Clock recul : refus immédiat
        var refTime = stored.LastServerTime ?? stored.LastCheckAt;
        // If the clock is earlier than the last server time (or the last check), the state is
        // degraded at once and no grace applies.
        if (refTime is DateTimeOffset r && now < r)
        {
            return new LicenseState(LicenseStatus.OfflineDegraded, claims, null, null, stored.LastCheckAt, msg, cause, now);
        }

        // offline_remaining_minutes = max(0, OFFLINE_GRACE - used)
        // effective_seconds = min(remaining, claims.expires_at - now)
        var used = stored.OfflineUsedMinutes < 0 ? 0 : stored.OfflineUsedMinutes;
        // Offline allowance is 2880 minutes (48 h) minus what has been used. Example: 600 used
        // leaves 2280 min (38 h). If the token expires in 10 h, grace ends at now + 10 h.
        var remaining = TimeSpan.FromMinutes(Math.Max(0, 2880d - used));
        var untilExpiry = claims.ExpiresAt - now;
        var effective = remaining < untilExpiry ? remaining : untilExpiry;

        // Zero or negative once the allowance is used up or the token has already expired.
        if (effective <= TimeSpan.Zero)
        {
            return new LicenseState(LicenseStatus.OfflineDegraded, claims, null, null, stored.LastCheckAt, msg, cause, now);
        }

        return new LicenseState(LicenseStatus.OfflineGrace, claims, null, null, stored.LastCheckAt, msg, cause, now + effective);
    }

    // ------------------------------------------------------------------
    // Activate / Demo / Claim
    // ------------------------------------------------------------------
    public async Task<LicenseApiResult<DemoBootstrapData>> StartDemoAsync(CancellationToken ct = default)
    {
        var res = await _api.DemoBootstrapAsync(HwidHash, ct).ConfigureAwait(false);
        if (res.Ok && res.Data is { } data
            && !string.IsNullOrEmpty(data.Token))
        {
            // Vérifier la signature côté client. Si invalide = pas de persist
            var claims = _verifier.TryVerify(data.Token);
            // The server result is still returned as is, but an unverified token is neither stored
            // nor applied to the state.
            if (claims is null) return res;

            // /license/activate intermédiaire pour enregistrer la machine
            // + fixer last_seen / machine_id. Sinon /license/claim refuse
            // avec machine_not_activated.
            var act = await _api.ActivateAsync(data.Token, HwidHash, ct).ConfigureAwait(false);
            if (act.Ok && act.Data is { } actData)
            {
                PersistAndActivate(data.Token, claims, actData.MachineId);
                return res;
            }

            // Sinon on persiste quand même : le check serveur suivant échouera
            // (et selon le code, basculera offline). Pas critique pour un
            // smoke demo.
            PersistAndActivate(data.Token, claims, machineId: null);
        }
        return res;
    }

    public async Task<LicenseApiResult<ActivateData>> ActivateAsync(string jwtPasted, CancellationToken ct = default)
    {
        var claims = _verifier.TryVerify(jwtPasted);
        if (claims is null)
        {
            return LicenseApiResult<ActivateData>.Failure(
                LicenseErrorCode.BadSignature, "Numéro de licence invalide.");
        }
        var res = await _api.ActivateAsync(jwtPasted, HwidHash, ct).ConfigureAwait(false);
        if (res.Ok && res.Data is { } data)
        {
            PersistAndActivate(jwtPasted, claims, data.MachineId);
        }
        return res;
    }

    public async Task<LicenseApiResult<ClaimData>> ClaimDemoAsync(string email, string password, CancellationToken ct = default)
    {
        var stored = _storage.Load();
        if (stored is null)
        {
            // A missing local licence is reported with the NotDemo code.
            return LicenseApiResult<ClaimData>.Failure(LicenseErrorCode.NotDemo, "Aucune licence locale.");
        }
        var res = await _api.ClaimAsync(stored.Token, email, password, ct).ConfigureAwait(false);
        if (res.Ok && res.Data is { } data)
        {
            var claims = _verifier.TryVerify(data.Token);
            if (claims is not null)
            {
                // /claim serveur fait déjà l'activate en backend, mais sans
                // donnée machine_id renvoyée. On refait un /activate pour
                // pré-remplir le MachineId en local.
                var act = await _api.ActivateAsync(data.Token, HwidHash, ct).ConfigureAwait(false);
                // MachineId stays null when the extra activate fails, but the claimed token is
                // still persisted.
                PersistAndActivate(data.Token, claims, act.Ok ? act.Data!.MachineId : null);
            }
        }
        return res;
    }

    public async Task<LicenseApiResult<RevokeData>> RevokeCurrentMachineAsync(CancellationToken ct = default)
    {
        var stored = _storage.Load();
        // Releasing a machine needs both a stored licence and a MachineId recorded at activation.
        if (stored is null || string.IsNullOrEmpty(stored.MachineId))
        {
            return LicenseApiResult<RevokeData>.Failure(
                LicenseErrorCode.MachineNotFound, "Aucun machine_id local.");
        }
        var res = await _api.RevokeMachineAsync(stored.Token, stored.MachineId, ct).ConfigureAwait(false);
        if (res.Ok)
        {
            // Efface la license locale (on peut toujours en redemander une).
            _storage.Clear();
            // Local state is reset only after the server confirms the release. On failure the
            // licence stays stored.
            Transition(LicenseState.Fresh());
        }
        return res;
    }

    private void PersistAndActivate(string token, LicenseClaims claims, string? machineId)
    {
        var stored = new StoredLicense
        {
            Token = token,
            Jti = claims.Jti,
            MachineId = machineId,
            HwidHash = HwidHash,
            LastCheckAt = _clock.NowUtc,
            LastCheckStatus = LicenseStatus.Activated
        };
        _storage.Save(stored);
        Transition(new LicenseState(LicenseStatus.Activated, claims, null, null, stored.LastCheckAt));
    }

    /// <summary>
    /// The state is swapped under the lock, and StateChanged is raised after it is released. The
    /// handler runs on the caller's thread, which can be the timer thread.
    /// </summary>
    private LicenseState Transition(LicenseState next)
    {
        lock (_gate)
        {
            _state = next;
        }
        StateChanged?.Invoke(this, next);
        return next;
    }

    // ------------------------------------------------------------------
    // Background
    // ------------------------------------------------------------------
    public void StartBackgroundChecks()
    {
        // Stopping first keeps repeated calls from stacking several timers.
        StopBackgroundChecks();
        // Fires every hour and repeats until stopped. The first check after start-up comes one
        // hour later.
        _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds)
        {
            AutoReset = true
        };
        _timer.Elapsed += async (_, _) =>
        {
            // Exceptions are swallowed so a failed refresh never escapes the timer callback. The
            // next tick tries again.
            try { await RefreshAsync().ConfigureAwait(false); }
            catch { }
        };
        _timer.Start();
    }

    public void StopBackgroundChecks()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Cumul d'usage offline en minutes depuis le dernier check / activation.
    /// Lu directement dans le store persistant (pas de cache volatile) pour
    /// refléter l'état disque réel.
    /// </summary>
    public double OfflineUsedMinutes
    {
        get
        {
            lock (_gate)
            {
                return _storage.Load()?.OfflineUsedMinutes ?? 0;
            }
        }
    }

    /// <summary>
    /// Ajoute du temps offline observé en mode offline. Persiste sur disque.
    /// </summary>
    public double AddOfflineUsageMinutes(double deltaMinutes)
    {
        // A zero or negative delta changes nothing and returns the current total.
        if (deltaMinutes <= 0) return OfflineUsedMinutes;
        lock (_gate)
        {
            var stored = _storage.Load();
            // With no stored licence, nothing is recorded and 0 is returned.
            if (stored is null) return 0;
            stored.OfflineUsedMinutes = (stored.OfflineUsedMinutes < 0 ? 0 : stored.OfflineUsedMinutes) + deltaMinutes;
            _storage.Save(stored);
            return stored.OfflineUsedMinutes;
        }
    }

    public int SignaturesSinceLastCheck
    {
        get
        {
            lock (_gate)
            {
                return _storage.Load()?.SignaturesSinceLastCheck ?? 0;
            }
        }
    }

    public int IncrementSignatures(int delta = 1)
    {
        // A zero or negative delta changes nothing and returns the current count.
        if (delta <= 0) return SignaturesSinceLastCheck;
        lock (_gate)
        {
            var stored = _storage.Load();
            // With no stored licence, nothing is counted and 0 is returned.
            if (stored is null) return 0;
            // A negative stored count restarts from 0 before adding.
            var c = stored.SignaturesSinceLastCheck < 0 ? 0 : stored.SignaturesSinceLastCheck;
            stored.SignaturesSinceLastCheck = c + delta;
            _storage.Save(stored);
            return stored.SignaturesSinceLastCheck;
        }
    }

    public void Dispose()
    {
        StopBackgroundChecks();
    }
}
