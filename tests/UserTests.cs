/*
 * Checks user and ownership commands against the test server. Each test changes server-side state,
 * either the repository server's owner or a user's active flag. The change is undone in a finally
 * block, and the original value is asserted again afterwards, so later tests see the server as it
 * was.
 */
using System;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class UserTests : CmFixture
    {
        [Test]
        public void OwnershipIsHandedOverAndBack()
        {
            string wkPath = NewWorkspace();
            string current = User.GetCurrentUser(SERVER, wkPath);
            Assert.AreEqual(Environment.UserName, current);
            // The security id of the current user is reported with a "UID:" prefix.
            StringAssert.StartsWith("UID:", User.GetCurrentSeid(SERVER, wkPath));

            string spec = "repserver:" + SERVER;
            // The original owner is saved first so that the finally block can give ownership back.
            string owner = User.GetOwner(spec, SERVER, wkPath);
            try
            {
                // The valid administrator set here is neither the current user nor the other known
                // user.
                User.SetValidAdministrator(SERVER, SERVER, wkPath);
                string newOwner = User.GetOwner(spec, SERVER, wkPath);
                Assert.AreNotEqual(current, newOwner);
                Assert.AreNotEqual(User.GetOtherUserName(SERVER, wkPath), newOwner);

                // SetCurrentUserAsAdministrator returns the owner it replaced, and the current
                // user then owns the server.
                Assert.AreEqual(newOwner, User.SetCurrentUserAsAdministrator(SERVER, SERVER, wkPath));
                Assert.AreEqual(current, User.GetOwner(spec, SERVER, wkPath));
            }
            finally
            {
                User.SetAdministrator(owner, SERVER, SERVER, wkPath);
            }

            Assert.AreEqual(owner, User.GetOwner(spec, SERVER, wkPath));
        }

        [Test]
        public void DeactivatedUsersLeaveTheListUntilActivated()
        {
            string wkPath = NewWorkspace();
            string other = User.GetOtherUserName(SERVER, wkPath);
            Assert.IsTrue(User.IsValidUser(other, SERVER, SERVER, wkPath));

            User.DeactivateUser(other, SERVER, SERVER, wkPath);
            try
            {
                Assert.IsFalse(User.IsValidUser(other, SERVER, SERVER, wkPath));
                CollectionAssert.DoesNotContain(User.GetKnownUsers(SERVER, SERVER, wkPath), other);
            }
            finally
            {
                User.ActivateUser(other, SERVER, SERVER, wkPath);
            }

            Assert.IsTrue(User.IsValidUser(other, SERVER, SERVER, wkPath));

            string ghost = NewName("ghost");
            // Deactivating an unknown user fails by default. Passing true lets the same call go
            // through, and the user can then be activated.
            Assert.Throws<AssertionException>(() => User.DeactivateUser(ghost, SERVER, SERVER, wkPath));
            User.DeactivateUser(ghost, true, SERVER, SERVER, wkPath);
            User.ActivateUser(ghost, SERVER, SERVER, wkPath);
            User.GrantAdvancedQuery(SERVER, wkPath, true);
        }
    }
}
