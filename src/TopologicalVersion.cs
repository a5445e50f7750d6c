/*
 * Version parts as constants. VERSION_STRING joins all four and SEMVER_STRING the first three,
 * both as literals, so they must change together with the numbers.
 */
using System.Diagnostics.CodeAnalysis;

namespace GraphConnector
{
    [ExcludeFromCodeCoverage]
    static internal class TopologicalVersion
    {
        public const int MAJOR = 26;
        public const int MINOR = 2;
        public const int BUILD = 4;
        public const int PATCH = 0;

        public const string VERSION_STRING = "26.2.4.0";
        public const string SEMVER_STRING = "26.2.4";
        public const string BRANCH = "main";
    }
}
