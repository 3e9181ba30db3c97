namespace PRIVARA.Core;

/// <summary>
/// Values per currency and tenor; a value added without tenor is the currency's default for every tenor.
/// </summary>
internal class CurrencyTenorDictionary<T> : TwoKeyDictionary<string, Tenor, T> where T : class
{
    public void Add(string currency, T value)
    {
        Add(currency, Tenor.NULL, value);
    }

    /// <summary>
    /// The value of the currency and tenor, else the currency's default, else null.
    /// </summary>
    public T this[string currency, Tenor tenor]
    {
        get
        {
            if (TryGetValue(currency, tenor, out T value) || TryGetValue(currency, Tenor.NULL, out value))
                return value;
            return null;
        }
    }
}

/// <summary>
/// Values per currency pair (e.g. FX rates); the reverse pair is given by Inverse, equal currencies by Identity.
/// </summary>
internal class FXPairDictionary<T> : TwoKeyDictionary<string, string, T>
{
    public T Identity { get; set; }

    public Func<T, T> Inverse { get; set; }

    public T this[string currency1, string currency2]
    {
        get
        {
            if (currency1 == currency2)
                return Identity;
            if (TryGetValue(currency1, currency2, out T value))
                return value;
            if (Inverse != null && TryGetValue(currency2, currency1, out value))
                return Inverse(value);
            throw new KeyNotFoundException(currency1 + "/" + currency2);
        }
    }
}
