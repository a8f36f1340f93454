using System;
using Selnevan.Bridge.Activation;

namespace Selnevan.Bridge {
    internal static class UpdateJournalGenesis {
        /// <summary>
        /// The seed requires the installed image to be in the Installed slot; it starts at revision 0 in the
        /// Ready step, with current and good both set to that image.
        /// </summary>
        internal static State InstalledSeed(JournalPolicy policy, Image installed) {
            if (policy == null || installed == null || installed.Slot != Slot.Installed) {
                throw new System.IO.IOException("UPDATE_SEED_INPUT");
            }
            State seed = new State();
            seed.Revision = 0;
            seed.Sequence = policy.MinimumSequence;
            seed.Floor = policy.Floor;
            seed.Epoch = policy.Epoch;
            seed.Time = 0;
            seed.Used = 1;
            seed.Step = Step.Ready;
            seed.Current = installed;
            seed.Good = installed;
            // Validate runs before the seed is returned, so an inconsistent policy fails here and
            // not at first use.
            seed.Validate();
            return seed;
        }

        internal sealed class Source : IJournalSource {
            private readonly IJournalSource policy;
            private readonly State seed;
            internal Source(IJournalSource policy, State seed) {
                if (policy == null || seed == null) throw new ArgumentNullException();
                this.policy = policy;
                this.seed = seed;
            }
            public JournalPolicy Read() { return policy.Read(); }
            /// <summary>
            /// An encode and decode round trip hands each caller a fresh copy, so callers cannot
            /// change the shared seed.
            /// </summary>
            public State InstalledSeed() { return State.Decode(seed.Encode()); }
        }
    }
}
