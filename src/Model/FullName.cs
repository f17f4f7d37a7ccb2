namespace ROAHelper.Model
{
    /// <summary>
    /// Name parts of a profile; any part left unset stays null.
    /// </summary>
    public class FullName
    {
        //Fields of type string shall not be constructed with basic initializers or constructors
        public string salutation;
        public string givenName;
        public string middleName;
        public string surName;
        public string suffix;
    }
}
