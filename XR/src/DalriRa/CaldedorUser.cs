/*
 * Builds a read-only user profile from a fetched user record. Optional fields are read through
 * hasValue, so an absent last name, company or title becomes null rather than a default value.
 */
using System.Collections.Generic;

namespace DalriRa
{
    public class CaldedorUser
    {
        public string FirstName
        { 
            get; 
            private set;
        }
        
        public string LastName
        { 
            get; 
            private set; 
        }
        
        public string FullName
        { 
            get; 
            private set; 
        }
        
        public string Company
        { 
            get; 
            private set; 
        }
        
        public string Title
        { 
            get; 
            private set; 
        }
        
        public string Email
        { 
            get; 
            private set; 
        }
        
        public string AvatarURI
        { 
            get; 
            private set; 
        }        

        public List<string> AccountIDs
        {
            get; 
            private set;
        }
        
        
        public CaldedorUser(Caldedor.Viewer.User.User userDetails)
        { 
            FirstName = userDetails.firstName; 
            LastName = (userDetails.lastName.hasValue) ? userDetails.lastName.value : null;
            // FullName drops the separator when the last name is null or empty: first name "Ana"
            // with no last name gives "Ana", and with last name "Ruiz" gives "Ana Ruiz".
            FullName = (string.IsNullOrEmpty(LastName)) ? FirstName : FirstName + " " + LastName;
            
            Company = (userDetails.company.hasValue) ? userDetails.company.value : null;
            Title = (userDetails.title.hasValue) ? userDetails.title.value : null;

            Email = userDetails.email;
            AvatarURI = userDetails.avatarUri;
            AccountIDs = userDetails.accountIds;
        }
    }
}
