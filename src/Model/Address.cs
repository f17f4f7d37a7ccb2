/*
 * Holds one postal address: its id and type, up to three street lines, city, region, postal code,
 * country, recipient name and phone.
 */
namespace ROAHelper.Model
{
    public class Address
    {
        public string id;
        public string type;
        public string address1;
        public string address2;
        public string address3;
        public string cityOrLocality;
        public string stateOrProvince;
        public string postalCode;
        public string country;
        public string recipientName;
        public string phone;
    }
}
