using System;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.PDL.Organisations.Domain;

namespace SYNEMEX.PDL.Users.Domain
{
    /// <summary>A user of the larger system; Roles is a comma-separated list of role names.</summary>
    public class User
    {
        public Guid? Id { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Roles { get; set; }
        public Guid? Organisation { get; set; }

        public static User GetByUserName(string userName)
        {
            return DB.Query<User>("SELECT * FROM Users WHERE UserName = @userName", new { userName }).FirstOrDefault();
        }

        public Organisation GetOrganisation()
        {
            return Organisation == null ? null : Organisations.Domain.Organisation.GetById(Organisation.Value);
        }
    }

    /// <summary>The role names of a user, from the user's Roles list.</summary>
    public static class Roles
    {
        public static string[] GetRolesForUser(string userName)
        {
            var user = User.GetByUserName(userName);
            return user == null || string.IsNullOrEmpty(user.Roles) ? new string[0] : user.Roles.Split(',');
        }
    }
}
