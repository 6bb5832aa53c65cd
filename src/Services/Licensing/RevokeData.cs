namespace RenviNex.Services.Licensing
{
    /// <summary>Résultat de la libération d'un slot machine.</summary>
    public sealed record RevokeData(string MachineId, int RemainingSeats);
}
