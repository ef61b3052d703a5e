/*
 * Return codes for success and failure, used by RegisterImage.
 */
namespace RegisterExtension {
    public sealed partial class Program {
        public const int S_OK = 0;
        public const int E_Fail = unchecked((int)0x80004005);
    }
}
