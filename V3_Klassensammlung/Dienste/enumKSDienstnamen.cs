/*
 * Three service names with fixed numeric values from zero to two.
 */
namespace V3_Klassensammlung.Dienste
{
    public enum enumKSDienstnamen
    {
        V3_Datenbankreplikation = 0,
        V3_Vertragspruefung = 1,
        V3_KBMPruefung = 2
    }
}
