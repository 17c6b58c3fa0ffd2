/*
 * Message that carries a destination name as a string value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Cajas.UI.Messages
{
    public class NavigateToMessage : ValueChangedMessage<string>
    {
        public NavigateToMessage(string value) : base(value)
        {
        }
    }
}
