/*
 * Table tests for the byte-level framing helpers: scale protocol parsers chosen by profile name,
 * the assembler that cuts a scale stream into frames, the scanner frame parser, and the delimiter
 * guess offered from a sample. Input chunks are joined with '|' and split apart to mimic separate
 * socket reads. Each test compares every emitted frame, the dropped count and the leftover tail.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;

public class FrameTests
{
    /// <summary>
    /// A null kg means no weight is read, and a null stable means the profile reports no stability.
    /// Profile names match after trimming and ignoring case, as the padded upper-case row shows. A
    /// pound frame converts 1390 lb to about 630.49 kg, and 1390.5 t becomes 1390500 kg.
    /// </summary>
    [Theory]
    [InlineData("default", "ST,GS,+0001390kg", 1390.0, null)]
    [InlineData("default", "US,GS,+0001390kg", null, null)]
    [InlineData("toledo", "ST,GS,+0001390kg", 1390.0, true)]
    [InlineData(" CAS ", "US,GS,+0001390kg", 1390.0, false)]
    [InlineData("toledo", "ST,GS,+0001390lb", 630.4933943, true)]
    [InlineData("toledo", "ST,GS,+0001390oz", null, null)]
    [InlineData("toledo-continuous", "\u00024  001390000000", 1390.0, true)]
    [InlineData("toledo-continuous", "\u00024: 001390000000", -1390.0, false)]
    [InlineData("toledo-continuous", "\u00024$ 001390000000", null, null)]
    [InlineData("mt-sics", "S S      1390 kg", 1390.0, true)]
    [InlineData("sics", "S D    1390.5 t", 1390500.0, false)]
    [InlineData("yaohua", "\u0002+0013900A5\u0003", 1390.0, null)]
    [InlineData("xk3190", "\u0002-0013902A5\u0003", -13.9, null)]
    [InlineData("reversed", "=0931000", 1390.0, null)]
    [InlineData("keli", "=1390=00.521", 125.0, null)]
    [InlineData("sma", " 1G    1390.0 kg", 1390.0, true)]
    [InlineData("sma", " 1GM   1390.0 kg", 1390.0, false)]
    [InlineData("sma", "O1G    1390.0 kg", null, null)]
    [InlineData("sartorius", "+   1390.0 kg", 1390.0, true)]
    [InlineData("sbi", "N     -  12.5", -12.5, false)]
    public void Each_profile_reads_weight_and_stability_from_its_frames(string profile, string frame, double? kg, bool? stable)
    {
        // As the bridge factory builds it: no profile parser means the first-number reader.
        IScaleProtocolParser parser = ScaleProtocolProfiles.For(profile) ?? new NaiveLineScaleProtocolParser();

        var weight = parser.TryParse(frame);
        // Weights are rounded to seven places before comparing, because the pound conversion is
        // not exact in double.
        Assert.Equal(kg, weight is null ? null : Math.Round((double)weight, 7));
        Assert.Equal(stable, parser.TryParseStability(frame));
    }

    [Theory]
    [InlineData("", "ST,GS,+1kg\r\nST,GS,|+2kg\r\n\r\n|ST,GS,+3", "ST,GS,+1kg|ST,GS,+2kg", null)]
    [InlineData("\u0002", "\u0002+0013900A5\u0003\u0002+00139|00A5\u0003\u0002", "\u0002+0013900A5\u0003|\u0002+0013900A5\u0003", null)]
    [InlineData("=", "=0931|000", "", "=0931000")]
    public void Assembler_cuts_at_line_ends_or_frame_starts_and_flushes_on_a_pause_only_when_unframed(
        string frameStarts, string chunks, string frames, string? flushed)
    {
        var assembler = new ScaleFrameAssembler(frameStarts.ToCharArray());

        // Append can yield any number of frames per chunk, and SelectMany keeps them in order.
        var cut = chunks.Split('|').SelectMany(assembler.Append).ToList();

        Assert.Equal(frames.Split('|', StringSplitOptions.RemoveEmptyEntries), cut);
        Assert.Equal(flushed is null, assembler.FramesAreTerminated);
        Assert.Equal(flushed, assembler.FlushIdle());
    }

    [Theory]
    [InlineData(@"\r\n", 512, "EP-0001\r\nEP-00|02#0D#0a\r\n  \r\nEP-3", "EP-0001|EP-0002", 0, "EP-3")]
    [InlineData("", 512, "EP-0003|\r\n", "", 0, "EP-0003")]
    [InlineData("\n", 8, "TOO-LONG-CODE\nOK\n|123456789", "OK", 2, null)]
    public void Scanner_parser_cuts_at_the_delimiter_strips_markers_and_drops_oversize(
        string delimiter, int max, string chunks, string codes, int oversize, string? flushed)
    {
        var parser = new ScannerFrameParser(delimiter, max);
        var dropped = 0;

        var got = chunks.Split('|').SelectMany(c => parser.Feed(c, _ => dropped++).ToList()).ToList();

        Assert.Equal(codes.Split('|', StringSplitOptions.RemoveEmptyEntries), got);
        Assert.Equal(oversize, dropped);
        Assert.Equal(flushed, parser.Flush());
    }

    [Theory]
    [InlineData("EP-0001\r\n", @"\r\n", "\r\n", true)]
    [InlineData("EP-0001\n", @"\r\n", "\n", false)]
    [InlineData("\nEP-0001\x03", @"\r\n", "\x03", false)]
    [InlineData("EP-0001", @"\r\n", "", false)]
    [InlineData(null, @"\r\n", null, false)]
    public void Delimiter_guess_names_what_the_codes_end_with(string? sample, string configured, string? delimiter, bool alreadySet)
    {
        var guess = ScannerDelimiterGuess.From(sample, configured);

        Assert.Equal(delimiter, guess.Delimiter);
        Assert.Equal(delimiter is not null, guess.HasSuggestion);
        Assert.Equal(alreadySet, guess.Message.Contains("already set"));
    }
}
