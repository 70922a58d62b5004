/*
 * Two enums with fixed numeric values: one picks one of two configurations, the other names nine
 * setting entries, mostly paths.
 */
namespace V3_Klassensammlung.EinstellungenHelper
{
    public enum enumConfigName
    {
        V3Config = 0,
        KSImportConfig = 1
    }

    public enum enumConfigHelperNodename
    {
        EinstellungStationID = 0,
        StandardConnectionstring = 1,
        ImportAutomatischStarten = 2,
        PfadFitness = 3,
        PfadBeika = 4,
        PfadFibDaten = 5,
        PfadBilderKSFitness = 6,
        PfadDokumenteKSFitness = 7,
        PfadDokumenteWordVorlagenKSFitness = 8
    }
}
