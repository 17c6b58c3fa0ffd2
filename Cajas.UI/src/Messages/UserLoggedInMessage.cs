/*
 * Message carrying the logged-in Usuario as its value.
 */
using Cajas.Core.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Cajas.UI.Messages
{
    public class UserLoggedInMessage : ValueChangedMessage<Usuario>
    {
        public UserLoggedInMessage(Usuario value) : base(value)
        {
        }
    }
}
