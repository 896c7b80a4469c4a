// STAND-IN for Windows CNG key storage's ECDsaCng, compiled into the agent only when not building
// on Windows: Mono throws NotImplementedException for ECDsaCng and ECDsa.Create. It is a real
// System.Security.Cryptography.ECDsa over a stand-in CngKey, with ECDSA P-256 done by BouncyCastle
// and signatures in the fixed 64-byte r||s (IEEE P1363) form .NET gives.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using BouncyPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace DalriRix.Agent;

internal sealed class ECDsaCng : ECDsa
{
    internal static readonly ECDomainParameters Domain = new(NistNamedCurves.GetByName("P-256"));
    private const int FieldBytes = 32;

    private readonly BigInteger? _privateKey;
    private BouncyPoint _publicKey;

    public ECDsaCng(CngKey key)
    {
        KeySizeValue = 256;
        _privateKey = key.PrivateKey;
        _publicKey = Domain.G.Multiply(key.PrivateKey).Normalize();
    }

    /// <summary>Holds no key until ImportParameters gives it a public one, to check signatures.</summary>
    public ECDsaCng()
    {
        KeySizeValue = 256;
        _publicKey = Domain.Curve.Infinity;
    }

    public override byte[] SignHash(byte[] hash)
    {
        if (_privateKey is null)
        {
            throw new CryptographicException("This key has no private part to sign with.");
        }

        // Deterministic k (RFC 6979), so signing needs no random source of its own.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, new ECPrivateKeyParameters(_privateKey, Domain));
        var rs = signer.GenerateSignature(hash);
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(FieldBytes, rs[0]), BigIntegers.AsUnsignedByteArray(FieldBytes, rs[1]));
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 2 * FieldBytes || _publicKey.IsInfinity)
        {
            return false;
        }

        var verifier = new ECDsaSigner();
        verifier.Init(false, new ECPublicKeyParameters(_publicKey, Domain));
        return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, FieldBytes), new BigInteger(1, signature, FieldBytes, FieldBytes));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var hasher = CreateHasher(hashAlgorithm);
        return hasher.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using var hasher = CreateHasher(hashAlgorithm);
        return hasher.ComputeHash(data);
    }

    /// <summary>Only the public key: the agent's keys are created with export policy None.</summary>
    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        if (includePrivateParameters)
        {
            throw new CryptographicException("The requested operation is not supported.");
        }

        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = BigIntegers.AsUnsignedByteArray(FieldBytes, _publicKey.AffineXCoord.ToBigInteger()),
                Y = BigIntegers.AsUnsignedByteArray(FieldBytes, _publicKey.AffineYCoord.ToBigInteger())
            }
        };
    }

    public override void ImportParameters(ECParameters parameters)
    {
        if (parameters.D is not null)
        {
            throw new NotSupportedException("The CNG stand-in imports public keys only.");
        }

        // ValidatePublicPoint refuses a point that is not on P-256.
        _publicKey = Domain.ValidatePublicPoint(Domain.Curve.CreatePoint(
            new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y)));
    }

    private static HashAlgorithm CreateHasher(HashAlgorithmName hashAlgorithm) =>
        HashAlgorithm.Create(hashAlgorithm.Name ?? "")
        ?? throw new CryptographicException($"Unknown hash algorithm {hashAlgorithm.Name}.");
}
