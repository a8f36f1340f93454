/*
 * Compares a binary security descriptor read back from a key with one built from an SDDL string. A
 * mismatch throws a Refusal whose Reason names the first check that failed. Its Ace field gives
 * the entry index, or 255 when the failure concerns the whole descriptor. Effective turns generic
 * rights into specific bits, so an ACE stored as GA and one stored as its expanded bits compare
 * equal.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Selnevan.Bridge.ControlLifecycle {
    // Accepts a key descriptor only when it is owned by SYSTEM, has a
    // protected DACL and matches the intended ACL entry by entry: plain
    // access-allowed ACEs without flags, the same SIDs, and the same rights
    // after an explicit generic-right expansion.
    internal static class CngKeyDescriptor {
        /// <summary>
        /// Reason codes in the order Validate runs its checks, so the code alone shows which test
        /// stopped the descriptor.
        /// </summary>
        internal const int Parse = 1;
        internal const int Owner = 2;
        internal const int NoDacl = 3;
        internal const int NotProtected = 4;
        internal const int Count = 5;
        internal const int AceShape = 6;
        internal const int Sid = 7;
        internal const int UnmappableBits = 8;
        internal const int Rights = 9;
        internal const int GenericRead = unchecked((int)0x80000000);
        internal const int GenericWrite = 0x40000000;
        internal const int GenericExecute = 0x20000000;
        internal const int GenericAll = 0x10000000;
        /// <summary>
        /// Bits 24 to 27 of a mask have no expansion here, and Effective returns -1 when any of
        /// them is set.
        /// </summary>
        internal const int Unmappable = 0x0f000000;
        internal const int FileGenericRead = 0x00120089;
        internal const int FileGenericWrite = 0x00120116;
        internal const int FileGenericExecute = 0x001200a0;
        internal const int FileAllAccess = 0x001f01ff;

        /// <summary>
        /// HResult puts the reason in bits 8 to 15 and the ACE index in bits 0 to 7 under a fixed
        /// high part, so Refusal(Rights, 1) ends in 0x0901; an index above 255 is cut there but
        /// kept whole in Ace.
        /// </summary>
        internal sealed class Refusal : InvalidOperationException {
            internal readonly int Reason, Ace;
            internal Refusal(int reason, int ace)
                : base("KEY_ACL") {
                Reason = reason;
                Ace = ace;
                HResult = unchecked((int)0xa0ac0000)
                    | ((reason & 0xff) << 8)
                    | (ace & 0xff);
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and ORs in each generic bit's expansion: GR alone gives
        /// 0x00120089, and GR plus 0x1 gives the same because bit 0 is already in the expansion.
        /// </summary>
        internal static int Effective(int mask) {
            if ((mask & Unmappable) != 0) {
                return -1;
            }
            int a = mask & 0x00ffffff;
            if ((mask & GenericRead) != 0) {
                a |= FileGenericRead;
            }
            if ((mask & GenericWrite) != 0) {
                a |= FileGenericWrite;
            }
            if ((mask & GenericExecute) != 0) {
                a |= FileGenericExecute;
            }
            if ((mask & GenericAll) != 0) {
                a |= FileAllAccess;
            }
            return a;
        }

        /// <summary>
        /// The intended SDDL is parsed outside the try, so a malformed intended string throws its
        /// own exception. Any failure on the received bytes, including null or a length outside 20
        /// to 8192, becomes Refusal(Parse).
        /// </summary>
        internal static void Validate(byte[] b, string intended) {
            RawSecurityDescriptor expected =
                new RawSecurityDescriptor(intended), got;
            try {
                if (b == null || b.Length < 20 || b.Length > 8192) {
                    throw new ArgumentException();
                }
                got = new RawSecurityDescriptor(b, 0);
            } catch (Exception) {
                throw new Refusal(Parse, 255);
            }
            if (got.Owner == null || got.Owner.Value != "S-1-5-18") {
                throw new Refusal(Owner, 255);
            }
            if (got.DiscretionaryAcl == null) {
                throw new Refusal(NoDacl, 255);
            }
            if ((got.ControlFlags & ControlFlags.DiscretionaryAclProtected)
                == 0) {
                throw new Refusal(NotProtected, 255);
            }
            // Entries are compared by position, so the right ACEs in another order still fail.
            // Intended may hold only common ACEs, or the cast below throws.
            if (got.DiscretionaryAcl.Count != expected.DiscretionaryAcl.Count) {
                throw new Refusal(Count, 255);
            }
            for (int i = 0; i < expected.DiscretionaryAcl.Count; i++) {
                CommonAce g = got.DiscretionaryAcl[i] as CommonAce,
                    e = (CommonAce)expected.DiscretionaryAcl[i];
                if (g == null || g.IsCallback || g.AceFlags != 0
                    || g.AceQualifier != AceQualifier.AccessAllowed) {
                    throw new Refusal(AceShape, i);
                }
                if (!g.SecurityIdentifier.Equals(e.SecurityIdentifier)) {
                    throw new Refusal(Sid, i);
                }
                // An unmappable bit in the received mask is reported as UnmappableBits, but one in
                // the intended mask only as Rights.
                int actual = Effective(g.AccessMask),
                    wanted = Effective(e.AccessMask);
                if (actual < 0) {
                    throw new Refusal(UnmappableBits, i);
                }
                if (wanted < 0 || actual != wanted) {
                    throw new Refusal(Rights, i);
                }
            }
        }
    }
}
