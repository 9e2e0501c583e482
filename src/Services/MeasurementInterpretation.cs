/*
 * Turns measured audio figures into rated, readable Slovenian assessments for a report.
 * ChannelMetrics builds the per-channel rows, and Channel reduces them to a single finding.
 * Programme rates integrated loudness, but only under the TvOptima profile with an FL/FR layout.
 * Summary folds every channel rating, the programme rating and the report notices into one overall
 * status. References and AppliedRules turn the thresholds into reference text. Every member is
 * static and stateless, working only from the report, profile and thresholds it is passed.
 */
using FpsAudioDemux.Models;

namespace FpsAudioDemux.Services;

internal static class MeasurementInterpretation
{
    /// <summary>
    /// Explains the five status words used by the ratings, so the text must stay in step with the
    /// MeasurementStatus values these methods produce.
    /// </summary>
    internal const string Legend = "Nizko: nizka izmerjena vrednost. Ustrezno: ustreza navedenemu merilu. Za pregled: smiselno je poslušanje. Problem: potrjena tehnična nepravilnost. Informativno: vrednost je odvisna od konteksta ali ni na voljo.";
    internal const string PeakHelp = "Vzorčni vrh (dBFS) pokaže najvišjo raven med posameznimi vzorci. Nad 0 dBFS pomeni preseganje polne digitalne ravni. Poslušaj najglasnejši odsek, da oceniš, ali slišiš popačenje.";
    internal const string TruePeakHelp = "Pravi vrh (dBTP) oceni najvišjo raven tudi med vzorci. Nad 0 dBTP opozarja na tveganje preobremenitve. Za slišni učinek poslušaj odsek z vrhom.";
    internal const string RmsHelp = "RMS (dBFS) opisuje povprečno raven signala. Najnižji in najvišji RMS primerjata 50-ms odseke, skupni RMS zajema celotno meritev. Tih prostorski kanal je lahko nameren.";
    internal const string ClipHelp = "Možen clipping šteje vzorce blizu polne skale. Drugi števec pokaže dejanske prekoračitve v dekodiranem PCM. Poslušaj glasne odseke, da oceniš morebitno slišnost.";
    internal const string DcHelp = "DC odmik pokaže, koliko je sredina signala premaknjena od ničle, v odstotkih polne skale. Večji trajni odmik lahko zmanjša prostor za glasne vrhove. Preveri valovno obliko in izvor.";
    internal const string LoudnessHelp = "LUFS približa glasnost, kot jo zaznamo pri poslušanju. Trenutna meritev zajema 0,4 s, kratkotrajna 3 s, integrirana pa ves izmerjeni odsek. Cilj je odvisen od načina predvajanja.";
    internal const string LraName = "Razpon glasnosti (LRA)";
    internal const string DrName = "Dinamični razpon (DR)";
    internal const string LraHelp = "LRA (LU) pokaže, koliko se zaznana glasnost spreminja med odseki. Vrednost je odvisna od vsebine in trajanja meritve. Po potrebi primerjaj tih in glasen prizor.";
    internal const string DrHelp = "DR (dB) primerja najvišje zvočne vrhove s povprečno ravnjo glasnejših odsekov. Majhna vrednost pomeni manj razlike med vrhovi in glasnejšim delom zvoka. Velika vrednost pomeni več izrazitih vrhov.";
    /// <summary>
    /// Fixed text with the −60 dBFS and 1 % figures written in. AppliedRules builds the same
    /// sentence from the thresholds passed to it.
    /// </summary>
    internal const string Rules = "Informativna praga aplikacije sta RMS ≤ −60 dBFS in absolutni DC odmik ≥ 1 % polne skale. Merili za stereo TV Optima sta cilj −20 LUFS (±0,5 LU) in največ −2 dBTP. Za LRA, DR in splošno LUFS ni univerzalne ocene.";
    /// <summary>
    /// Any profile other than Film or TvOptima falls through to the general label.
    /// </summary>
    internal static string Name(MeasurementProfile profile) => profile == MeasurementProfile.Film ? "FILM / VEČKANALNI ZVOK" : profile == MeasurementProfile.TvOptima ? "TV OPTIMA 2.0" : "SPLOŠNO";
    /// <summary>
    /// True only when there are exactly two channels named FL then FR, in that order. FR,FL or
    /// FL,FR,LFE both give false.
    /// </summary>
    internal static bool Stereo(AudioAnalysisReport report) => report.Channels.Select(channel => channel.Channel).SequenceEqual(["FL", "FR"]);
    /// <summary>
    /// Takes only the Low, Review and Problem ratings from ChannelMetrics and returns the one with
    /// the largest Level value. The winner therefore depends on how MeasurementStatus orders its
    /// members. Unrated rows never count. If nothing qualifies, it returns Suitable, with wording
    /// that depends on whether a true peak was measured. A null thresholds argument falls back to
    /// MeasurementThresholds.Recommended.
    /// </summary>
    internal static MeasurementRating Channel(ChannelMeasurements channel, MeasurementProfile profile, bool stereo, MeasurementThresholds? thresholds = null)
        => ChannelMetrics(channel, profile, stereo, thresholds ?? MeasurementThresholds.Recommended).Select(item => item.Rating)
            .Where(rating => rating.Level is MeasurementStatus.Low or MeasurementStatus.Review or MeasurementStatus.Problem)
            .OrderByDescending(rating => rating.Level).FirstOrDefault() is { } finding ? finding
            : new MeasurementRating(MeasurementStatus.Suitable, channel.TruePeakDbtp.HasValue
                ? "Izmerjeni vrhovi, clipping in odmik so znotraj uporabljenih meril."
                : "Razpoložljivi vzorčni vrh, clipping in odmik so znotraj meril. Pravi vrh ni izmerjen.");
    /// <summary>
    /// Returns nine rows in a fixed order. Callers such as Channel read only the ratings, but
    /// anything that pairs rows with help texts by position relies on this order.
    /// </summary>
    internal static MetricAssessment[] ChannelMetrics(ChannelMeasurements channel, MeasurementProfile profile, bool stereo, MeasurementThresholds thresholds)
    {
        // The −2 dBTP limit applies only to the TvOptima profile on an FL/FR layout. For example,
        // −1.5 dBTP under TvOptima stereo is rated Review with the stereo-limit text, because it
        // is not above 0. Under the general profile the same value is Suitable.
        double limit = profile == MeasurementProfile.TvOptima && stereo ? -2 : 0;
        // Surround, back and LFE channel names that may be quiet on purpose. This changes only the
        // wording of the RMS row, and only under the Film profile.
        bool mayBeQuiet = channel.Channel switch { "LFE" or "LFE2" or "SL" or "BL" or "SR" or "BR" or "BC" => true, _ => false };
        string lowContext = profile == MeasurementProfile.Film && mayBeQuiet ? "Prostorski oziroma LFE kanal je lahko namerno tih." : "Upoštevaj vsebino in vlogo kanala.";
        // DcOffset is a fraction of full scale, so 0.012 becomes 1.2 %. Against a 1 % threshold
        // that reaches Review, because the sign is dropped by Math.Abs before the comparison.
        double dcPercent = channel.DcOffset * 100;
        // Lifted comparisons on nullable values are false when the value is null. A missing sample
        // peak therefore reads Suitable, and a missing overall RMS reads as the above-threshold
        // Info text, while Number shows the value as a dash.
        return
        [
            new("Pravi vrh", Number(channel.TruePeakDbtp, "dBTP"), channel.TruePeakDbtp switch
            {
                { } value when value > limit => new MeasurementRating(MeasurementStatus.Review, value > 0 ? "Presega 0 dBTP. Poslušaj odsek z vrhom zaradi možnosti preobremenitve med vzorci." : $"Presega stereo mejo TV Optime {limit:0} dBTP. Poslušaj glasni odsek."),
                { } => new MeasurementRating(MeasurementStatus.Suitable, $"Ne presega meje {limit:0} dBTP."),
                null => Info("Pravi vrh ni izmerjen.")
            }),
            new("Vzorčni vrh", Number(channel.SamplePeakDbfs, "dBFS"), channel.SamplePeakDbfs > 0 ? new MeasurementRating(MeasurementStatus.Problem, "Dekodirani vrh presega 0 dBFS. Poslušaj odsek z vrhom.") : new(MeasurementStatus.Suitable, "Vzorčni vrh ne presega digitalne polne skale 0 dBFS.")),
            new("Maks. RMS", Number(channel.MaximumRmsDbfs, "dBFS"), Info(RmsHelp)),
            new("Min. RMS", Number(channel.MinimumRmsDbfs, "dBFS"), Info(RmsHelp)),
            new("Skupni RMS", Number(channel.OverallRmsDbfs, "dBFS"), channel.OverallRmsDbfs <= thresholds.LowRms ? new MeasurementRating(MeasurementStatus.Low, $"Pri ali pod informativnim pragom {thresholds.LowRms:0.##} dBFS. {lowContext}") : Info($"Nad informativnim pragom {thresholds.LowRms:0.##} dBFS. {lowContext}")),
            new("Možen clipping", channel.PossibleClippedSamples.ToString("N0"), channel.PossibleClippedSamples > 0 ? new MeasurementRating(MeasurementStatus.Review, $"Zaznani vzorci pri |x| ≥ {WaveformAccumulator.NearFullScale:F6}. Poslušaj odsek za presojo slišnosti.") : new(MeasurementStatus.Suitable, "Ni zaznanih vzorcev blizu polne skale.")),
            new("Vzorci nad 0 dBFS", channel.AboveFullScaleSamples.ToString("N0"), channel.AboveFullScaleSamples > 0 ? new MeasurementRating(MeasurementStatus.Problem, "Najdeni so dekodirani vzorci z |x| > 1. Poslušaj odsek s prekoračitvijo.") : new(MeasurementStatus.Suitable, "Ni dekodiranih vzorcev z |x| > 1.")),
            new("DC odmik", Number(dcPercent, "%"), Math.Abs(dcPercent) >= thresholds.DcPercent ? new MeasurementRating(MeasurementStatus.Review, $"Absolutni odmik dosega prag {thresholds.DcPercent:0.##} %. Preveri izvor signala in valovno obliko.") : new(MeasurementStatus.Suitable, $"Absolutni odmik je pod pragom {thresholds.DcPercent:0.##} % polne skale.")),
            new(DrName, Number(channel.DynamicRangeDb, "dB"), Info(DrHelp))
        ];
    }
    /// <summary>
    /// Only the integrated loudness row gets a real rating, through Programme. The momentary,
    /// short-term, LRA and DR rows are always Unrated.
    /// </summary>
    internal static MetricAssessment[] ProgrammeMetrics(AudioAnalysisReport report, MeasurementProfile profile) =>
    [
        new("Najvišja trenutna glasnost", Number(report.Loudness.MaximumMomentaryLufs, "LUFS"), Info(LoudnessHelp)),
        new("Najvišja kratkotrajna glasnost", Number(report.Loudness.MaximumShortTermLufs, "LUFS"), Info(LoudnessHelp)),
        new("Integrirana glasnost", Number(report.Loudness.IntegratedLufs, "LUFS"), Programme(report, profile)),
        new(LraName, Number(report.Loudness.RangeLu, "LU"), Info(LraHelp)),
        new(DrName, Number(report.DynamicRangeDb, "dB"), Info(DrHelp))
    ];
    /// <summary>
    /// Precedence runs Problem, then Review, then the rest. Problem comes from any channel Problem
    /// or any Error notice. Review comes from any channel Review, a programme Review or any Warning
    /// notice. Low findings from channels or the programme never lift the summary. A Quick-mode
    /// report that passes these checks is Unrated rather than Suitable. The null-conditional checks
    /// with == true treat a null Notices list as having no notices.
    /// </summary>
    internal static MeasurementRating Summary(AudioAnalysisReport report, MeasurementProfile profile, MeasurementThresholds thresholds)
    {
        // Stereo(report) is evaluated again for each channel. The result is the same every time,
        // since it depends only on the channel list.
        MeasurementStatus[] statuses = report.Channels.Select(channel => Channel(channel, profile, Stereo(report), thresholds).Level).ToArray();
        if (statuses.Contains(MeasurementStatus.Problem) || report.Notices?.Any(notice => notice.Level == AudioNoticeLevel.Error) == true) return new(MeasurementStatus.Problem, "Zaznane tehnične težave");
        if (statuses.Contains(MeasurementStatus.Review) || Programme(report, profile).Level == MeasurementStatus.Review || report.Notices?.Any(notice => notice.Level == AudioNoticeLevel.Warning) == true) return new(MeasurementStatus.Review, "Priporočen pregled");
        return report.Mode == AudioAnalysisMode.Quick ? Info("Hitra analiza · omejen obseg preverjanja") : new(MeasurementStatus.Suitable, "Ni ugotovljenih kritičnih nepravilnosti");
    }
    /// <summary>
    /// Builds ten reference rows for display. Each row has a name, three range texts and a help
    /// text. The tv flag switches the loudness and true-peak rows to the TvOptima stereo limits.
    /// The RMS and DC rows embed the thresholds passed in.
    /// </summary>
    internal static MetricReference[] References(MeasurementProfile profile, MeasurementThresholds thresholds)
    {
        bool tv = profile == MeasurementProfile.TvOptima;
        return
        [
            new("Integrirana glasnost · LUFS", tv ? "< −20,5 (stereo)" : "Odvisno od vsebine", tv ? "−20 ±0,5 (stereo)" : "Ni univerzalnega ciljnega območja", tv ? "> −19,5 (stereo)" : "Odvisno od vsebine", LoudnessHelp),
            new("Trenutna / kratkotrajna · LUFS", "Odvisno od prizora", "Ni univerzalnega ciljnega območja", "Odvisno od prizora", LoudnessHelp),
            new("Razpon glasnosti (LRA) · LU", "Manjše razlike", "Ni univerzalnega ciljnega območja", "Večje razlike", LraHelp),
            new("Vzorčni vrh · dBFS", "Odvisno od vsebine", "Do 0 dBFS", "> 0 dBFS", PeakHelp),
            new("Pravi vrh · dBTP", "Odvisno od vsebine", tv ? "Do −2 (stereo), sicer do 0" : "Do 0 dBTP", tv ? "> −2 (stereo), sicer > 0" : "> 0 dBTP", TruePeakHelp),
            new("RMS · dBFS", $"Skupni ≤ {thresholds.LowRms:0.##}", "Ni univerzalnega ciljnega območja", "Odvisno od vsebine", profile == MeasurementProfile.Film ? RmsHelp + " Prostorski in LFE kanali so lahko namerno tišji." : RmsHelp),
            new("DC odmik · %", "Blizu 0 %", $"|odmik| < {thresholds.DcPercent:0.##} %", $"|odmik| ≥ {thresholds.DcPercent:0.##} %", DcHelp),
            new("Clipping / prekoračitve", "0 vzorcev", "0 vzorcev", "Vsaj en zaznan vzorec", ClipHelp),
            new(DrName + " · dB", "Manjša razlika", "Ni univerzalnega ciljnega območja", "Večja razlika", DrHelp),
            new("Frekvenčna energija", "Šibkejša komponenta", "Ni univerzalnega ciljnega območja", "Močnejša komponenta", "Odvisna je od vsebine in kanala. Svetla barva spektrograma kaže energijo, diagnostične zaznave pa so ločene.")
        ];
    }
    /// <summary>
    /// Same content as Rules, except that the RMS and DC figures come from the thresholds passed
    /// in, formatted with up to two decimals.
    /// </summary>
    internal static string AppliedRules(MeasurementThresholds thresholds) =>
        $"Informativna praga: skupni RMS ≤ {thresholds.LowRms:0.##} dBFS, absolutni DC odmik ≥ {thresholds.DcPercent:0.##} %. Stereo TV Optima: −20 LUFS (±0,5 LU), največ −2 dBTP.";
    /// <summary>
    /// Descriptive rows use Unrated, which Channel filters out, so they never become a finding.
    /// </summary>
    private static MeasurementRating Info(string detail) => new(MeasurementStatus.Unrated, detail);
    /// <summary>
    /// A null value shows as an em dash. Otherwise the value is formatted by
    /// AudioAnalysisExport.Format and followed by its unit.
    /// </summary>
    private static string Number(double? value, string unit) => value.HasValue ? AudioAnalysisExport.Format(value) + " " + unit : "—";
    /// <summary>
    /// Help texts listed by position, with RMS and clipping help repeated for related rows.
    /// </summary>
    internal static readonly string[] MetricHelp = [TruePeakHelp, PeakHelp, RmsHelp, RmsHelp, RmsHelp, ClipHelp, ClipHelp, DcHelp];
    /// <summary>
    /// Each help text appears once, in display order.
    /// </summary>
    internal static readonly string[] Help = [PeakHelp, TruePeakHelp, RmsHelp, ClipHelp, DcHelp, LoudnessHelp, LraHelp, DrHelp];
    /// <summary>
    /// Checks run in order: profile, then layout, then whether integrated loudness is measured and
    /// finite. NaN or infinity gives Unrated. The ±0.5 LU band is inclusive. With a target of −20,
    /// −20.6 is Low, −19.4 is Review, and −20.5 or −19.5 is Suitable.
    /// </summary>
    internal static MeasurementRating Programme(AudioAnalysisReport report, MeasurementProfile profile)
    {
        if (profile != MeasurementProfile.TvOptima) return new(MeasurementStatus.Unrated, profile == MeasurementProfile.Film ? "Filmsko glasnost presodi z dialogom in kontekstom prizorov." : "LUFS, LRA in DR so opisne meritve. Upoštevaj namen posnetka.");
        if (!Stereo(report)) return new(MeasurementStatus.Unrated, "Cilj −20 LUFS in meja −2 dBTP veljata za stereo izhod TV Optime.");
        if (report.Loudness.IntegratedLufs is not { } loudness || !double.IsFinite(loudness)) return new(MeasurementStatus.Unrated, "Za primerjavo s ciljem TV Optime je potrebna merljiva integrirana stereo glasnost.");
        // The target is read from a freshly created TvOptions, so it is the default value. The
        // message texts below state −20 LUFS as fixed wording whatever this value is.
        double target = new TvOptions().TargetLufs;
        if (loudness < target - .5) return new(MeasurementStatus.Low, "Integrirana stereo glasnost je pod ciljem TV Optime −20 LUFS (±0,5 LU).");
        if (loudness > target + .5) return new(MeasurementStatus.Review, "Integrirana stereo glasnost je nad ciljem TV Optime −20 LUFS (±0,5 LU).");
        return new(MeasurementStatus.Suitable, "Integrirana stereo glasnost je znotraj ±0,5 LU od cilja TV Optime −20 LUFS.");
    }
}
