/*
 * Holds the embedded RSA public keys with their key ids and maps a channel and key id to the one
 * public key that is trusted. Only the Production channel paired with the production key id
 * resolves; every other pair throws, so lookups fail closed.
 */
using System.Security.Cryptography;

namespace FensaVio.Patcher.Core
{
    /// <summary>
    /// Production trust is an immutable public-key allow-list.
    /// </summary>
    public static class TrustRoots
    {
        public const string ProductionKeyId = "eclipse-release-20260926";
        public const string TestKeyId = "eclipse-local-rehearsal-20260926";
        public const string ProductionPublicKey = "<RSAKeyValue><Modulus>svvdfEoHSl0EibNp7xcvlgR56sTU+ZRexqNZGRKoFzerOJceD40wForwn+0+Pt7tnt5I3YCGoRD9tJB/JTUNMmStD+m7lsJWnED7ajpBkcLfgtIdj9a2lfJ8MAPht+e2AnPImZNqjzxvejdIgnD8JBGdNf7M+R7ljBvzpIqOtFkcbS0dLhM4PUxVtU4wwt7GUD1gcbt2j2sCi6qUZmdaQp+kSoydgMGZHGqjtbs8Q8ShZ1oI/DoBCgO+pzLbdHB8YJwHQRH69fKbxCaRuRk/DerMj69HrYkVXBmtPGUyR1fJJ/l4UZTvxbGJ1FxGWrhGwQkvEX1J9pcyhYY24cl4KVhUOmWNK3zSVMIf+NIgW1Z2EpW89K1N4q2jMWylN2aqihc8Maxxl3gJ6rFtASx2ad04Wa0e8g3WvhHq0XNHM6en9M/Vo3YEP1ITsxlZ9c/zVHdmvIoXE4jxnsUfDlt7lFrHZuJnBcWLddi62H2OMxiCrov2M6Kyo8YCINnLNg/F</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Resolve never returns this key; in these files it is used only by
        /// ReleaseGenerator.SignTest, which requires the loaded private key's public half to equal
        /// this exact XML string.
        /// </summary>
        public const string TestPublicKey = "<RSAKeyValue><Modulus>zFmsPoZ/gwHJbUh5Tu4+lPq6xP5ttH7znqaD/7xn6izPQDvptRiS7p94vyOGhKALizYqIdfmKrwgzW2VS/4bObHZ59sKU0BJq4qITHDEMP8rg+WdP4vSX8KT0owdYFCpP/FZre0ZHRARomvwd/1QJMeJLYfcrMf+1MTeaSwxl0OZIR3OkcFBB07Q/e0O7x1/mdOZL+nPjx+GbD5rjWld5I7sEMD5yc9/IDv8x3Ry1V1amQHltuTzNOaaFZwWdi3JjZqBOGxn+Oe+4ql5j1OnU14I54k0tu69V+aLuXBasTXPhGU0QFlTTngbFg+A2OGSxdIoKPOhGPk7c09PqGp9S4bm7Zz73NklLapu4PLvoORJD7AeJrlPj+eauxh3UwsxIs4smUtIOBdEZ5lr3imA6sfY4GyijsAijU+8K8qHCPZ73iC+B+VXEz66/+U/g/KUQa07aAm/OVNjkIlQrPh/4wVFgRmA/N9zKh3WdyZ3aIIuGPEvKI3tLLQnZOJKrCrN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Both channel and id are compared case-sensitively with ==, so "production", or a test id
        /// on the Production channel, falls through to the exception.
        /// </summary>
        public static string Resolve(string channel, string id)
        {
            if (channel == "Production" && id == ProductionKeyId)
            {
                return ProductionPublicKey;
            }
            // Staging/test keys are never accepted here; only the production key resolves.
            throw new CryptographicException("The release signing key is not trusted.");
        }
    }
}
