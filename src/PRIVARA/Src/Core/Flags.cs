/*
 * Holds a set of bit flags in one int, with methods that test, set, clear and toggle bit masks.
 */
namespace PRIVARA.Core
{
    public struct Flags
    {
        private int flagValue;

        public readonly bool HasNoFlag => flagValue == 0;

        public Flags() => flagValue = 0;

        public Flags(int flagValue) => this.flagValue = flagValue;

        public readonly bool HasFlags(int flag) => (flagValue & flag) == flag;

        public void SetFlags(int flag) => flagValue |= flag;

        /// <summary>
        /// Clears the mask bits: 0110 with mask 0011 gives 0111 ^ 0011 = 0100.
        /// </summary>
        public void RemoveFlags(int flag) => flagValue = (flag | flagValue) ^ flag;

        public void ToggleFlags(int flag) => flagValue = (~flagValue & flag) | (flagValue & ~flag);
    }
}
