using MySql.Data.MySqlClient;
using System.Threading;
using Xunit;

namespace StoryboardAPI.Tests
{
    [CollectionDefinition("Connections", DisableParallelization = true)]
    public class ConnectionsCollection { }

    /// <summary>Each reader dbconn.GetDataReader hands out holds a pooled connection until it is closed: the jobs give theirs back.</summary>
    [Collection("Connections")]
    public class ConnectionTests
    {
        /// <summary>The site's server connections (without this process's), once its threads have let go of what they held.</summary>
        static int Connections(int atMost)
        {
            for (int i = 0; ; i++)
            {
                MySqlConnection.ClearAllPools();
                int count = int.Parse(Site.Scalar("select count(*) from information_schema.processlist where user='storyboard'")) - 1;
                if (count <= atMost || i == 40)
                    return count;
                Thread.Sleep(500);
            }
        }

        /// <summary>The actions that left readers open: job tests on good input and on the mistakes their code checks for, and two mistakes more.</summary>
        static void Round()
        {
            new WosOnlineTests().SplitPaymentLinkOfAnOnlineOrderComesFromRazorpayAndGoesToTheCustomer();   // job 8
            new WosOnlineTests().StripeBranchSplitsTheCheckoutToItsAccount();
            new WosOnlineTests().UnknownPincodeUnknownOrderAndANumberNotAllowedGetTheCodesAnswers();
            new WosOnlineTests().PaymentRequestIsRaisedLinkedAnnouncedCheckedAndPaid();                 // job 9
            new OnboardingTests().ShopNumberGivesTheShopAndAWebTokenAndThePrefixIsKnown();              // jobs 10, 11
            new CustomizeDeliveryTests().B2bFlagComesFromTheCustomersContact();                        // job 23
            new CustomizeDeliveryTests().B2bCheckTellsAnUnknownCustomerFromAnUnknownOrder();
            new CustomizeInvoiceTests().ExpenseTrackerKnowsTheManagerAndEmployeesAndSendsTheManagerTheOrder();   // job 25
            Site.Post("WOSCustomize/sendorderdetails", new { order_id = "no such order", identifierValue = "+919800000030" });
            Site.Post("Buyerlogin/forgormailtrigger", new { companyid = Site.Shop, email_id = "nobody@demo.local" });   // job 41
        }

        /// <summary>The pool may grow by one or two when the threads of one round meet differently; a reader left open grows it by one on every call.</summary>
        [Fact]
        public void RoundsOfTheJobsGiveBackTheServerConnectionsTheirReadersHeld()
        {
            const int rounds = 3;
            Round();
            int first = Connections(0);

            for (int i = 0; i < rounds; i++)
                Round();

            int last = Connections(first);
            Assert.True(last < first + rounds, "the site's server connections grew from " + first + " after the first round to " + last + " after " + rounds + " more");
        }
    }
}
