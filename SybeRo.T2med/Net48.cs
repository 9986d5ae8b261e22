// .NET 5+ members that the Polyfill package does not supply on net48, compiled for net48 only:
// System.DateOnly (with its PostgreSQL date mapping for Npgsql), custom root trust for X509Chain,
// X509Certificate2Collection.ImportFromPem, double.IsFinite and string.Replace with a comparison.
#if NETFRAMEWORK
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Npgsql;
using Npgsql.Internal;
using Npgsql.Internal.Postgres;

namespace System
{
    /// <summary>A date without a time, counted in days since 0001-01-01 as in .NET.</summary>
    public readonly struct DateOnly(int dayNumber)
    {
        public int DayNumber { get; } = dayNumber;

        private DateTime Date => new(DayNumber * TimeSpan.TicksPerDay);

        public static bool TryParseExact(string? s, string? format, out DateOnly result)
            => TryParseExact(s, format, null, DateTimeStyles.None, out result);

        public static bool TryParseExact(string? s, string? format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            var ok = DateTime.TryParseExact(s, format, provider, style, out var date) && date.TimeOfDay == TimeSpan.Zero;
            result = ok ? new DateOnly((int)(date.Ticks / TimeSpan.TicksPerDay)) : default;
            return ok;
        }

        public static DateOnly ParseExact(string s, string format, IFormatProvider? provider, DateTimeStyles style)
            => TryParseExact(s, format, provider, style, out var result) ? result : throw new FormatException("String '" + s + "' was not recognized as a valid DateOnly.");

        public string ToString(string? format, IFormatProvider? provider) => Date.ToString(format, provider);
    }
}

namespace SybeRo.T2med
{
    /// <summary>PostgreSQL's date (days since 2000-01-01, binary) read and written as DateOnly.</summary>
    internal sealed class DateOnlyConverter : PgBufferedConverter<DateOnly>
    {
        private static readonly int Epoch = (int)(new DateTime(2000, 1, 1).Ticks / TimeSpan.TicksPerDay);

        public override bool CanConvert(DataFormat format, out BufferRequirements bufferRequirements)
        {
            bufferRequirements = BufferRequirements.CreateFixedSize(sizeof(int));
            return format is DataFormat.Binary;
        }

        protected override DateOnly ReadCore(PgReader reader) => new(reader.ReadInt32() + Epoch);

        protected override void WriteCore(PgWriter writer, DateOnly value) => writer.WriteInt32(value.DayNumber - Epoch);
    }

    internal sealed class DateOnlyResolverFactory : PgTypeInfoResolverFactory
    {
        public override IPgTypeInfoResolver CreateResolver() => new Resolver();

        public override IPgTypeInfoResolver? CreateArrayResolver() => null;

        private sealed class Resolver : IPgTypeInfoResolver
        {
            private readonly TypeInfoMappingCollection _mappings = new();

            public Resolver() => _mappings.AddStructType<DateOnly>("date",
                static (options, mapping, _) => mapping.CreateInfo(options, new DateOnlyConverter()), isDefault: true);

            public PgTypeInfo? GetTypeInfo(Type? type, DataTypeName? dataTypeName, PgSerializerOptions options)
                => _mappings.Find(type, dataTypeName, options);
        }

        /// <summary>Registers the mapping before the library opens its first connection.</summary>
        [ModuleInitializer]
        internal static void Register() => NpgsqlConnection.GlobalTypeMapper.AddTypeInfoResolverFactory(new DateOnlyResolverFactory());
    }

    internal enum X509ChainTrustMode { System, CustomRootTrust }

    internal sealed class X509ChainPolicy
    {
        public X509ChainTrustMode TrustMode { get; set; }
        public X509Certificate2Collection CustomTrustStore { get; } = new();
        public X509RevocationMode RevocationMode { get; set; } = X509RevocationMode.Online;
    }

    /// <summary>
    /// X509Chain with .NET 5's custom root trust: under CustomRootTrust a certificate counts as
    /// trusted only when its chain ends in a certificate of CustomTrustStore.
    /// </summary>
    internal sealed class X509Chain : IDisposable
    {
        private readonly System.Security.Cryptography.X509Certificates.X509Chain _chain = new();

        public X509ChainPolicy ChainPolicy { get; } = new();

        public bool Build(X509Certificate2 certificate)
        {
            _chain.ChainPolicy.RevocationMode = ChainPolicy.RevocationMode;
            if (ChainPolicy.TrustMode != X509ChainTrustMode.CustomRootTrust) return _chain.Build(certificate);
            _chain.ChainPolicy.ExtraStore.AddRange(ChainPolicy.CustomTrustStore);
            // The custom roots are unknown to the system, which alone is allowed here; the root is
            // then checked against the custom store.
            _chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            if (!_chain.Build(certificate) || _chain.ChainElements.Count == 0) return false;
            var root = _chain.ChainElements[_chain.ChainElements.Count - 1].Certificate;
            return ChainPolicy.CustomTrustStore.Cast<X509Certificate2>().Any(trusted => trusted.RawData.SequenceEqual(root.RawData));
        }

        public void Dispose() => _chain.Reset();
    }

    internal static class Net48
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            var start = 0;
            for (int at; (at = text.IndexOf(oldValue, start, comparison)) >= 0; start = at + oldValue.Length)
                result.Append(text, start, at - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }

        /// <summary>Adds the certificate of every CERTIFICATE block of the PEM text.</summary>
        public static void ImportFromPem(this X509Certificate2Collection collection, string pem)
        {
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            for (int at = pem.IndexOf(begin, StringComparison.Ordinal); at >= 0; at = pem.IndexOf(begin, at, StringComparison.Ordinal))
            {
                var stop = pem.IndexOf(end, at, StringComparison.Ordinal);
                if (stop < 0) throw new CryptographicException("Unvollständiger PEM-Block.");
                collection.Add(new X509Certificate2(Convert.FromBase64String(pem.Substring(at + begin.Length, stop - at - begin.Length))));
                at = stop + end.Length;
            }
        }
    }
}
#endif
