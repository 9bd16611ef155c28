/*
 * Checks how `PathResolution` splits UNC paths into host, share and path within the share. It also
 * checks that non-UNC or incomplete paths are refused with `ArgumentException`, and which host
 * strings count as IP literals.
 */
namespace ZallaVan.AddIn.Tests;

public class RulesPathTests
{
    [Theory]
    [InlineData(@"\\files\team\Budget.xlsx", "files", "team", "Budget.xlsx")]
    [InlineData(@"\\files.corp.example\team$\2026\Q1\Budget.xlsx", "files.corp.example", "team$", @"2026\Q1\Budget.xlsx")]
    public void A_UNC_path_splits_into_host_share_and_path_within_the_share(string path, string host, string share, string relative)
    {
        // The relative part keeps its inner backslashes and may be several folders deep, and a `$`
        // share name is kept as is.
        Assert.Equal(host, PathResolution.UncHostOf(path));
        Assert.Equal(share, PathResolution.UncShareOf(path));
        Assert.Equal(relative, PathResolution.UncRelativeOf(path));
    }

    [Theory]
    [InlineData(@"C:\work\Budget.xlsx")]
    [InlineData(@"\\files\team")]
    [InlineData(@"\\files\\Budget.xlsx")]
    public void A_path_that_is_not_a_file_on_a_share_is_refused(string path)
    {
        // Refused: a drive-letter path, a share with no file under it, and an empty share segment
        // produced by a doubled backslash.
        Assert.Throws<ArgumentException>(() => PathResolution.UncRelativeOf(path));
    }

    [Theory]
    [InlineData("10.0.0.5", true)]
    [InlineData("fe80::1", true)]
    [InlineData("[::1]", true)]
    [InlineData("fe80--1s4.ipv6-literal.net", true)]
    [InlineData("files", false)]
    [InlineData("files.corp.example", false)]
    public void IP_literal_hosts_are_told_from_names(string host, bool literal)
    {
        // IPv4, bare and bracketed IPv6, and the ipv6-literal.net name form all count as literals.
        // Plain and dotted host names do not.
        Assert.Equal(literal, PathResolution.IsIpLiteralHost(host));
    }
}
