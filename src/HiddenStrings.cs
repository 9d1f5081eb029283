// The project's own strings are hidden behind numbered look-ups (init(N), Validations.getemessage(N),
// ErrorMessageDisplaying.ErrMsg(.., N)). They are not decoded here: each look-up returns an empty string.
namespace DematInsertion
{
    public partial class DematInsert
    {
        private string init(int tnNumber) => string.Empty;
    }

    public static class Validations
    {
        public static string getemessage(int tnNumber) => string.Empty;
    }

    public static class ErrorMessageDisplaying
    {
        public static string ErrMsg(Ldcommon.ldclasslibrary loLdcommon, int tnNumber) => string.Empty;
    }
}
