namespace MisaLio.Api.Core.Services.Terminal.Common
{
    /// <summary>
    /// ISO 4217 numeric codes; the currency FIDs write the number, for example CZK as "203".
    /// </summary>
    public enum Currency
    {
        CZK = 203,
        EUR = 978,
        HUF = 348,
        USD = 840,
        GBP = 826
    }
}
