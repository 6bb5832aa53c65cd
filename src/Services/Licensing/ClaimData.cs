namespace RenviNex.Services.Licensing
{
    /// <summary>Jeton de licence signé obtenu en échange d'un achat.</summary>
    public sealed record ClaimData(
        string Token,
        string Jti,
        string Plan,
        int Seats,
        string ValidUntil);
}
