/*
 * Holds a user profile: ids, username, one email, and arrays of phones, display names, full names
 * and addresses.
 */
using System;

namespace ROAHelper.Model
{
    public class User
    {
        public string userId;
        public string username;
        public Phone[] phone;
        public Email email;
        public String[] displayName;
        public FullName[] fullName;
        public Address[] address;
    }
}
