/*
 * Holds a service name and its ServiceControllerStatus as text, as filled by GetKSDienste.
 */
namespace V3_Klassensammlung.Model
{
    public class KSDienst
    {
        public string Dienstname { get; set; }
        public string Dienststatus { get; set; }
    }

}
