/*
 * Two licence result cases: ObjectCase wraps the licence info and ValueCase wraps a licence error.
 */
namespace Licensing
{
    internal static partial class LicenseClient
    {
        // The outcome of a licence request.
        public abstract partial record LicenseResult
        {
            public sealed record ObjectCase(LicenseInfo Target) : LicenseResult;

            public sealed record ValueCase(LicenseError Choice) : LicenseResult;
        }
    }
}
