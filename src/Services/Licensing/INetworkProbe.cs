using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>
/// Classifies the cause of a transition into Offline (Local vs Server).
/// </summary>
public interface INetworkProbe
{
    /// <summary>Diagnoses why a request just failed. Returns <see cref="OfflineCause.Unknown"/> if indeterminate.</summary>
    OfflineCause Diagnose();
}
