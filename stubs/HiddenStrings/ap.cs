/*
 * Stand-in for the code's hidden string table, which is not part of this project. It decodes
 * nothing: each key is returned as its own text, so that the format calls and concatenations
 * that use it run.
 */
using System.Globalization;

#pragma warning disable CS8981 // the table keeps its own lower-case name

internal static class ap
{
    internal static string lg(int key) { return key.ToString(CultureInfo.InvariantCulture); }
}
