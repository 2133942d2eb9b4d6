/*
 * Holds no state or behaviour; it has only an empty parameterless constructor.
 */
namespace MELVILIX.DIComm
{
    public class HidCommunication
    {
        public HidCommunication()
        {

        }
    }
}
