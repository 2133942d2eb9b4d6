/*
 * Declares an internal WSCommunication class that has only a parameterless constructor.
 */
namespace MELVILIX.DIComm
{
    internal class WSCommunication
    {
        public WSCommunication() { }

    }



}
