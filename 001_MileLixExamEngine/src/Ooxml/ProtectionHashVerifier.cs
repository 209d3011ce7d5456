/*
 * Checks a candidate protection password against what the saved package stores for one scope:
 * workbook structure, a worksheet, or a named allowed edit range on a worksheet. Verify opens the
 * package and dispatches to a scope method, which finds the protection element and reports the
 * unprotected case itself. CheckHash then reads the attribute set, which carries a prefix for the
 * workbook, and prefers the salted, iterated hash through VerifyHash and ComputeHash. It falls
 * back to the 16-bit legacy value through VerifyLegacy and LegacyHash. Every outcome is a
 * ProtectionPasswordCheck, and VerificationRan is false only when the check could not be carried
 * out.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Verifies a protection password directly against the hash persisted in the saved
    /// .xlsx, using the Excel-compatible algorithms:
    /// <code>
    ///   H0   = H(salt || UTF16LE(password))
    ///   Hi   = H(H(i-1) || LE32(i)),  i = 0 .. spinCount-1
    ///   the final hash is compared with the stored hashValue.
    /// </code>
    /// Legacy protection <c>password</c> attributes (16-bit Excel hash) get the matching
    /// legacy verification. A null attempt never verifies against a hashed password.
    /// </summary>
    public static class ProtectionHashVerifier
    {
        public static ProtectionPasswordCheck Verify(
            string packagePath,
            ProtectionScope scope,
            string worksheet,
            string allowEditRangeTitle,
            string allowEditRangeAddress,
            string password)
        {
            // Any exception while opening or reading the package becomes a NotRun result instead
            // of reaching the caller.
            try
            {
                using (var pkg = OoxmlPackage.Open(packagePath))
                {
                    switch (scope)
                    {
                        case ProtectionScope.Workbook:
                            return VerifyWorkbook(pkg, password);
                        case ProtectionScope.Worksheet:
                            return VerifyWorksheet(pkg, worksheet, password);
                        case ProtectionScope.AllowEditRange:
                            return VerifyAllowEditRange(pkg, worksheet, allowEditRangeTitle, allowEditRangeAddress, password);
                        default:
                            // An unknown scope value is reported as not run rather than as
                            // unprotected.
                            return NotRun("Unsupported protection scope '" + scope + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                return NotRun("Could not read the saved workbook copy (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }

        private static ProtectionPasswordCheck VerifyWorkbook(OoxmlPackage pkg, string password)
        {
            var doc = pkg.Load(pkg.WorkbookPartPath);
            if (doc == null)
            {
                return NotRun("Workbook part not found in the saved copy.");
            }

            // Workbook protection covers structure (lockStructure) and/or windows (lockWindows).
            var prot = OoxmlPackage.FirstDescendant(doc.Root, "workbookProtection");
            // Both flags default to false when absent, and both are false when there is no
            // workbookProtection element at all.
            bool lockStructure = prot != null && (OoxmlPackage.ParseBool(OoxmlPackage.Attr(prot, "lockStructure")) ?? false);
            bool lockWindows = prot != null && (OoxmlPackage.ParseBool(OoxmlPackage.Attr(prot, "lockWindows")) ?? false);
            // An element with neither lock set counts as unprotected, even if it carries a
            // password hash.
            if (!lockStructure && !lockWindows)
            {
                return new ProtectionPasswordCheck
                {
                    VerificationRan = true,
                    IsProtected = false,
                    HasPassword = false,
                    PasswordMatches = false,
                    Detail = "Workbook structure is not protected.",
                };
            }

            // Workbook attributes carry the "workbook" prefix, and the label notes when only
            // windows are locked.
            return CheckHash(prot, prefix: "workbook", password, what: "Workbook structure" + (lockWindows && !lockStructure ? " (windows only)" : string.Empty));
        }

        private static ProtectionPasswordCheck VerifyWorksheet(OoxmlPackage pkg, string worksheet, string password)
        {
            var sheet = pkg.FindSheet(worksheet);
            if (sheet == null)
            {
                return NotRun("Worksheet '" + worksheet + "' not found in the saved copy.");
            }

            var doc = pkg.Load(sheet.PartPath);
            if (doc == null)
            {
                return NotRun("Worksheet part '" + sheet.PartPath + "' not found.");
            }

            var prot = OoxmlPackage.FirstDescendant(doc.Root, "sheetProtection");
            // The sheet attribute must be true; a sheetProtection element without it is reported
            // as not protected.
            if (prot == null || !(OoxmlPackage.ParseBool(OoxmlPackage.Attr(prot, "sheet")) ?? false))
            {
                return new ProtectionPasswordCheck
                {
                    VerificationRan = true,
                    IsProtected = false,
                    HasPassword = false,
                    PasswordMatches = false,
                    Detail = "Worksheet '" + worksheet + "' is not protected.",
                };
            }

            return CheckHash(prot, prefix: null, password, what: "Worksheet '" + worksheet + "' protection");
        }

        private static ProtectionPasswordCheck VerifyAllowEditRange(
            OoxmlPackage pkg, string worksheet, string title, string address, string password)
        {
            var sheet = pkg.FindSheet(worksheet);
            if (sheet == null)
            {
                return NotRun("Worksheet '" + worksheet + "' not found in the saved copy.");
            }

            var doc = pkg.Load(sheet.PartPath);
            if (doc == null)
            {
                return NotRun("Worksheet part '" + sheet.PartPath + "' not found.");
            }

            // Match by title when one is given, otherwise fall back to the exact sqref.
            var ranges = OoxmlPackage.Descendants(doc.Root, "protectedRange").ToList();
            // A title match is trimmed and case-insensitive and takes the first hit; the address
            // is tried only when no title was given or none matched.
            XElement target = null;
            if (!string.IsNullOrWhiteSpace(title))
            {
                target = ranges.FirstOrDefault(r => string.Equals(
                    (OoxmlPackage.Attr(r, "name") ?? string.Empty).Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (target == null && !string.IsNullOrWhiteSpace(address))
            {
                // Addresses are compared after removing dollar signs, trimming and upper-casing,
                // so "$a$1:$b$2" matches "A1:B2"; the order of areas in a multi-area sqref still
                // matters.
                var want = NormalizeSqref(address);
                target = ranges.FirstOrDefault(r => NormalizeSqref(OoxmlPackage.Attr(r, "sqref")) == want);
            }

            if (target == null)
            {
                // The not-found detail lists the name and sqref of every protected range on the
                // sheet, or "none".
                var found = ranges.Count == 0 ? "none"
                    : string.Join(", ", ranges.Select(r => "'" + OoxmlPackage.Attr(r, "name") + "' (" + OoxmlPackage.Attr(r, "sqref") + ")"));
                return new ProtectionPasswordCheck
                {
                    VerificationRan = true,
                    IsProtected = false,
                    HasPassword = false,
                    PasswordMatches = false,
                    Detail = "Allow Edit Range '" + (title ?? address) + "' not found on '" + worksheet + "'. Found: " + found + ".",
                };
            }

            return CheckHash(target, prefix: null, password,
                what: "Allow Edit Range '" + OoxmlPackage.Attr(target, "name") + "' (" + OoxmlPackage.Attr(target, "sqref") + ")");
        }

        /// <summary>Shared by all scopes: reads the (transitional) attributes and verifies.</summary>
        private static ProtectionPasswordCheck CheckHash(XElement prot, string prefix, string password, string what)
        {
            // A maps each base attribute name through AttrName, so the same reads serve prefixed
            // workbook attributes and unprefixed sheet and range ones.
            string A(string name) => OoxmlPackage.Attr(prot, AttrName(prefix, name));

            var algorithmName = A("algorithmName");
            var hashValue = A("hashValue");
            var saltValue = A("saltValue");
            var spinCount = A("spinCount");
            var legacyPassword = A("password");

            bool hasHashed = !string.IsNullOrEmpty(hashValue);
            bool hasLegacy = !string.IsNullOrEmpty(legacyPassword);

            // Protection with neither a hash nor a legacy password is reported as protected
            // without a password, and the candidate is not checked.
            if (!hasHashed && !hasLegacy)
            {
                return new ProtectionPasswordCheck
                {
                    VerificationRan = true,
                    IsProtected = true,
                    HasPassword = false,
                    PasswordMatches = false,
                    Detail = what + " is set WITHOUT a password.",
                };
            }

            bool matches;
            string algorithmDescription;
            // When both attribute forms exist, only the hashed form decides the result.
            if (hasHashed)
            {
                int spins;
                // A missing or non-integer spinCount means zero iterations, so only the initial
                // salted hash is compared.
                if (!int.TryParse(spinCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out spins))
                {
                    spins = 0;
                }

                var verdict = VerifyHash(algorithmName, hashValue, saltValue, spins, password);
                // Null means the algorithm name is not recognised, which is reported as not run
                // rather than as a mismatch.
                if (verdict == null)
                {
                    return NotRun(what + " uses an unsupported hash algorithm '" + algorithmName + "'.");
                }

                matches = verdict.Value;
                algorithmDescription = algorithmName + " hash";
            }
            else
            {
                matches = VerifyLegacy(legacyPassword, password);
                algorithmDescription = "legacy hash";
            }

            return new ProtectionPasswordCheck
            {
                VerificationRan = true,
                IsProtected = true,
                HasPassword = true,
                PasswordMatches = matches,
                Detail = what + " has a password; the expected password "
                    + (matches ? "MATCHES" : "does NOT match") + " the stored " + algorithmDescription + ".",
            };
        }

        private static string AttrName(string prefix, string name)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return name;
            }

            // workbookPassword / workbookHashValue / workbookSaltValue / workbookAlgorithmName / workbookSpinCount
            return prefix + char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// Verifies a password against a (hashValue, saltValue, spinCount, algorithmName)
        /// tuple in the Excel protection format. Returns null when the algorithm is
        /// unsupported.
        /// </summary>
        public static bool? VerifyHash(string algorithmName, string hashValueBase64, string saltValueBase64, int spinCount, string password)
        {
            if (password == null || string.IsNullOrEmpty(hashValueBase64))
            {
                // A null candidate or an empty stored hash returns false before any decoding or
                // hashing.
                return false; // a missing password NEVER verifies
            }

            byte[] stored;
            byte[] salt;
            try
            {
                // Surrounding whitespace is trimmed, and invalid Base64 in either value reads as a
                // mismatch rather than an error; a missing salt becomes an empty array, so H0
                // hashes the password bytes alone.
                stored = Convert.FromBase64String(hashValueBase64.Trim());
                salt = string.IsNullOrEmpty(saltValueBase64) ? new byte[0] : Convert.FromBase64String(saltValueBase64.Trim());
            }
            catch (FormatException)
            {
                return false;
            }

            var computed = ComputeHash(algorithmName, salt, spinCount, password);
            if (computed == null)
            {
                return null;
            }

            // Digests of different lengths, such as a 20-byte value stored under a 64-byte
            // algorithm, fail without comparing bytes.
            if (computed.Length != stored.Length)
            {
                return false;
            }

            // All bytes are XOR-accumulated with no early exit, so the loop runs over the full
            // length wherever the first difference lies.
            int difference = 0;
            for (int i = 0; i < computed.Length; i++)
            {
                difference |= computed[i] ^ stored[i];
            }

            return difference == 0;
        }

        /// <summary>H0 = H(salt+pw), Hi = H(Hi-1 + LE32(i)) for i = 0..spinCount-1.</summary>
        public static byte[] ComputeHash(string algorithmName, byte[] salt, int spinCount, string password)
        {
            using (var algorithm = CreateAlgorithm(algorithmName))
            {
                if (algorithm == null)
                {
                    return null;
                }

                // The password is encoded as UTF-16 little-endian and placed after the salt; a
                // null password hashes as empty.
                var pw = Encoding.Unicode.GetBytes(password ?? string.Empty);
                var block = new byte[salt.Length + pw.Length];
                Buffer.BlockCopy(salt, 0, block, 0, salt.Length);
                Buffer.BlockCopy(pw, 0, block, salt.Length, pw.Length);

                var h = algorithm.ComputeHash(block);
                // A 64-byte SHA-512 digest is handed to Sha512Spin.Iterate with the same spinCount
                // instead of going through the generic loop below.
                if (algorithm is SHA512 && h.Length == 64)
                {
                    Sha512Spin.Iterate(h, spinCount);
                    return h;
                }

                // One buffer is reused for every round: the current digest is copied to the front
                // and the round number is written after it in little-endian order, for example i =
                // 258 appends 02 01 00 00.
                var next = new byte[h.Length + 4];
                for (int i = 0; i < spinCount; i++)
                {
                    Buffer.BlockCopy(h, 0, next, 0, h.Length);
                    next[h.Length] = (byte)(i & 0xFF);
                    next[h.Length + 1] = (byte)((i >> 8) & 0xFF);
                    next[h.Length + 2] = (byte)((i >> 16) & 0xFF);
                    next[h.Length + 3] = (byte)((i >> 24) & 0xFF);
                    h = algorithm.ComputeHash(next);
                }

                return h;
            }
        }

        private static HashAlgorithm CreateAlgorithm(string algorithmName)
        {
            // Names are matched after hyphens and spaces are dropped and letters upper-cased, so
            // "SHA-512", "sha 512" and "SHA512" all select SHA-512.
            switch ((algorithmName ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant())
            {
                case "SHA512":
                    return SHA512.Create();
                case "SHA384":
                    return SHA384.Create();
                case "SHA256":
                    return SHA256.Create();
                case "SHA1":
                    return SHA1.Create();
                case "MD5":
                    return MD5.Create();
                default:
                    // A null algorithm makes ComputeHash return null, which VerifyHash passes on
                    // as "unsupported".
                    return null;
            }
        }

        /// <summary>
        /// Excel's legacy 16-bit password hash: the bytes are folded in reverse order,
        /// each step rotating the 15-bit verifier left and XOR-ing the byte, then a final
        /// rotation, XOR with the length and XOR with 0xCE4B.
        /// </summary>
        public static bool VerifyLegacy(string hexHash, string password)
        {
            int expected;
            // The stored legacy value is read as hexadecimal, and text that cannot be parsed never
            // matches.
            if (!int.TryParse((hexHash ?? string.Empty).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out expected))
            {
                return false;
            }

            return LegacyHash(password) == expected;
        }

        public static int LegacyHash(string password)
        {
            // Empty and null passwords both hash to 0.
            if (string.IsNullOrEmpty(password))
            {
                return 0;
            }

            var bytes = new byte[password.Length];
            for (int i = 0; i < password.Length; i++)
            {
                // The low byte of each UTF-16 code unit, or the high byte when the low one is zero.
                var ch = password[i];
                var low = (byte)(ch & 0xFF);
                var high = (byte)((ch >> 8) & 0xFF);
                // Each character contributes exactly one byte, so the byte count equals the string
                // length.
                bytes[i] = low != 0 ? low : high;
            }

            int verifier = 0;
            // Bytes are folded from last to first. Example: password "a" gives byte 0x61; the loop
            // yields 0x61, the final rotation gives 0xC2, XOR with length 1 gives 0xC3, and XOR
            // with 0xCE4B gives 0xCE88.
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                verifier = RotateLeft15(verifier);
                verifier ^= bytes[i];
            }

            verifier = RotateLeft15(verifier);
            verifier ^= bytes.Length;
            verifier ^= 0xCE4B;

            // The mask keeps the result to 16 bits, which also drops any higher bits that XOR with
            // a length above 0xFFFF would add.
            return verifier & 0xFFFF;
        }

        private static int RotateLeft15(int verifier)
        {
            // The rotation works within 15 bits: bit 14 moves to bit 0 and the rest shift left, so
            // 0x4001 becomes 0x0003.
            bool high = (verifier & 0x4000) != 0;
            var shifted = (verifier << 1) & 0x7FFF;
            return (high ? 1 : 0) | shifted;
        }

        private static string NormalizeSqref(string sqref)
        {
            // Blank input normalises to the empty string.
            if (string.IsNullOrWhiteSpace(sqref))
            {
                return string.Empty;
            }

            return sqref.Replace("$", string.Empty).Trim().ToUpperInvariant();
        }

        private static ProtectionPasswordCheck NotRun(string detail)
        {
            // Only VerificationRan and Detail are set, and every other flag keeps its default.
            return new ProtectionPasswordCheck { VerificationRan = false, Detail = detail };
        }
    }
}
