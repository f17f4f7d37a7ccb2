/*
 * Holds one email address with its type and primary flag.
 */
namespace ROAHelper.Model
{
    public class Email
    {
        public string type; //Personal || Work
        public bool primary;
        public string address;
    }
}
