/*
 * Tests LookupInput.Parse without any window: the accepted forms, deduplication and order, the
 * first-fault rule, and the on-screen keyword rule.
 */
using QuranHover.Core;

namespace QuranHover.Tests;

public sealed class LookupInputTests
{
    [Theory]
    [InlineData("Qur'an 2:255", "Quran 2:255 https://quran.com/2/255")]
    [InlineData("surah 1:2-7", "Quran 1:2-7 https://quran.com/1/2-7")]
    [InlineData("البقرة ٢:٢٥٥", "Quran 2:255 https://quran.com/2/255")]
    [InlineData("Sahih al-Bukhari 1", "Bukhari 1 https://sunnah.com/bukhari:1")]
    [InlineData("Abu Dawood 4", "Abu Dawud 4 https://sunnah.com/abudawud:4")]
    [InlineData("Jami at-Tirmidhi 5", "Tirmidhi 5 https://sunnah.com/tirmidhi:5")]
    [InlineData("Sunan an-Nasa'i 6", "Nasai 6 https://sunnah.com/nasai:6")]
    [InlineData("Ibn Maja 7", "Ibn Majah 7 https://sunnah.com/ibnmajah:7")]
    [InlineData("see 2:255-257 and Muslim 8, again 2:255-257, Quran 2:300",
        "Quran 2:255-257 https://quran.com/2/255-257|Muslim 8 https://sunnah.com/muslim:8")]
    public void AcceptsEachFormOnceInTextOrder(string text, string expected)
    {
        var result = LookupInput.Parse(text, LookupSource.Typed);
        Assert.True(result.IsValid);
        Assert.Equal(expected, string.Join("|", result.References.Select(reference => $"{reference.Title} {reference.Address}")));
    }

    [Theory]
    [InlineData("Quran 2:0", "Surah 2 has 286 verses.")]
    [InlineData("Quran 1:5-8", "Surah 1 has 7 verses.")]
    [InlineData("Quran 2:257-255", "The range 2:257-255 ends before it starts.")]
    [InlineData("Quran 115:1 then Bukhari 0", "There is no surah 115: surahs run from 1 to 114.")]
    [InlineData("Bukhari 0", "Bukhari numbers start at 1.")]
    [InlineData("hello", "No reference found. Enter one such as Quran 2:255 or Bukhari 1.")]
    public void RefusesWithTheFirstFault(string text, string error)
    {
        var result = LookupInput.Parse(text, LookupSource.Selection);
        Assert.False(result.IsValid);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public void OnScreenOnlyAKeywordMakesAVerse()
    {
        // Typed, the same text would give Quran 10:30, since surah 10 has 109 verses; on screen a
        // bare pair is skipped.
        Assert.False(LookupInput.Parse("Meet at 10:30", LookupSource.Screen).IsValid);
        Assert.Equal("Quran 2:255", LookupInput.Parse("at 10:30 read Koran 2:255", LookupSource.Screen).References.Single().Title);
    }
}
