using System;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Dao;
using Xunit;

namespace FrameworkManager.Tests
{
    [Collection("App")]
    public class ListTests
    {
        private readonly App _app;

        public ListTests(App app)
        {
            _app = app;
        }

        private static FrameworkTemplate Save(string name, FrameworkTemplate.FrameworkStatus status = FrameworkTemplate.FrameworkStatus.Draft)
        {
            return new FrameworkManagerDao().SaveFrameworkTemplate(new FrameworkTemplate
            {
                Name = name, Description = name + " description", Status = status, Version = 1,
                Organisation = new Guid("10000000-0000-0000-0000-000000000001"),
                Created = DateTimeOffset.Now, Updated = DateTimeOffset.Now, Availability = DateTime.Now
            });
        }

        [Fact]
        public void AdminFindsSavedFrameworkAndSearchLeavesItOut()
        {
            Save("Bridge inspection");
            using (var admin = new Client(_app, "admin"))
            {
                Assert.Contains("Bridge inspection", admin.Get("/Index/Index?sortOrder=Date_desc"));
                Assert.DoesNotContain("Bridge inspection", admin.Get("/Index/Index?searchString=tunnel"));
                Assert.Contains("Bridge inspection", admin.Get("/Index/Index?searchString=BRIDGE"));
            }
        }

        [Fact]
        public void AnonymousRequestGoesToSignIn()
        {
            using (var anonymous = new Client(_app))
            {
                anonymous.Get("/");
                Assert.StartsWith("/Account/Login", anonymous.LastUrl);
            }
        }
    }
}
