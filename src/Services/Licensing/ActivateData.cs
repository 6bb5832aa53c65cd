namespace RenviNex.Services.Licensing
{
    /// <summary>Usage d'un slot machine sur une licence Rafale (endpoint <c>/activate</c>).</summary>
    public sealed record ActivateData(
        string MachineId,
        string Jti,
        string ValidUntil,
        int RemainingSeats,
        bool Idempotent);
}
