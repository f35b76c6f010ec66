/*
 * Checks, without any window, the bulk collection behind the captures list and the claim-number
 * helper. The collection test counts change notifications, so a whole swap must show up as a
 * single event. The claim tests give accepted and rejected inputs, then check how typed digits are
 * shown while typing or deleting.
 */
using System.Collections.Specialized;
using JalsaLio.Native;
using JalsaLio.Native.Services;

namespace JalsaLio.Tests;

/// <summary>
/// The rules the captures list and the claim-number rename rest on; the window
/// around them cannot run here.
/// </summary>
public class CaptureListAndClaimNumberTests
{
    [Fact]
    public void ReplaceAllSwapsTheCapturesWithOneReset()
    {
        var captures = new BulkObservableCollection<string> { "old" };
        var changes = new List<NotifyCollectionChangedAction>();
        // The handler is attached before ReplaceAll, so every notification the swap raises is
        // recorded.
        captures.CollectionChanged += (_, e) => changes.Add(e.Action);

        captures.ReplaceAll(["a", "b", "c"]);

        Assert.Equal(["a", "b", "c"], captures);
        // A single Reset covers one removed and three added items; item-by-item notifying would
        // leave several Remove and Add entries here.
        Assert.Equal([NotifyCollectionChangedAction.Reset], changes);
    }

    /// <summary>
    /// Accepted inputs: en dashes with surrounding spaces, the 15 digits inside a query value,
    /// underscore and dot separators, and a bare 15-digit run after a word. Each must come out
    /// grouped 5-2-8 with plain dashes.
    /// </summary>
    [Theory]
    [InlineData("10985-03-20030800")]
    [InlineData(" 10985\u201303\u201320030800 ")]
    [InlineData("https://claims.example/c?claim=109850320030800&v=1")]
    [InlineData("warranty_images_?claim=10985-03-20030800")]
    [InlineData("10985_03.20030800")]
    [InlineData("ref 109850320030800")]
    public void ScannedOrTypedClaimNumbersNormaliseToTheDashedForm(string scanned)
    {
        Assert.True(ClaimNumberFormatter.TryNormalizeClaimNumber(scanned, out var claim));
        Assert.Equal("10985-03-20030800", claim);
    }

    /// <summary>
    /// Rejected inputs: blank text, 14 digits, 16 digits, a one-digit middle group, and 15 digits
    /// that sit inside a file name. The out value is then empty, not null.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("10985-03-2003080")]
    [InlineData("1098503200308001")]
    [InlineData("10985-3-20030800")]
    [InlineData("jalsalio_109850320030800.jpg")]
    public void TextThatIsNoClaimNumberIsRejected(string scanned)
    {
        Assert.False(ClaimNumberFormatter.TryNormalizeClaimNumber(scanned, out var claim));
        Assert.Equal("", claim);
    }

    /// <summary>
    /// Example: "1098503" typed forward gives "10985-03-", because a dash follows each full group.
    /// While deleting, "10985" keeps no trailing dash. A 16th digit is dropped.
    /// </summary>
    [Theory]
    [InlineData("10985", false, "10985-")]
    [InlineData("10985", true, "10985")]
    [InlineData("1098503", false, "10985-03-")]
    [InlineData("10985-03-2", false, "10985-03-2")]
    [InlineData("10985-03-200308009", false, "10985-03-20030800")]
    public void TypedDigitsGetTheirDashesAsTheyAreTyped(string typed, bool deleting, string shown)
    {
        Assert.Equal(shown, ClaimNumberFormatter.FormatClaimNumberDigits(typed, deleting));
    }
}
