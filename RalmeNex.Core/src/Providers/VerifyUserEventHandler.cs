/*
 * Event signature that passes VerifyUserEventArgs to subscribers.
 */
namespace RalmeNex.Providers
{
    public delegate void VerifyUserEventHandler(object sender, VerifyUserEventArgs e);
}
