/*
 * Defines app-wide notifications for the toolkit messenger, where subscribers register by message
 * type, so each class is its own signal. Most of them carry a fixed true, so the type alone holds
 * the meaning.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Lorvevo.Desktop.Messages
{
    public class RefreshIconOverlayMessage : ValueChangedMessage<string>
    {
        /// <summary>
        /// The string defaults to null when the sender has nothing to pass.
        /// </summary>
        public RefreshIconOverlayMessage(string value = null) : base(value)
        {
        }
    }

    public class TransfersQueueUpdatedMessage : ValueChangedMessage<bool>
    {
        /// <summary>
        /// Always carries true, which holds no information; receivers react to the type.
        /// </summary>
        public TransfersQueueUpdatedMessage() : base(true)
        {
        }
    }

    public class RefreshSyncFoldersMessage : ValueChangedMessage<bool>
    {
        public RefreshSyncFoldersMessage() : base(true)
        {
        }
    }

    public class TransfersAddedAutoMessage : ValueChangedMessage<bool>
    {
        public TransfersAddedAutoMessage() : base(true)
        {
        }
    }

    public class SettingsWindowLocationChangedMessage : ValueChangedMessage<bool>
    {
        public SettingsWindowLocationChangedMessage() : base(true)
        {
        }
    }

    public class SettingsWindowDeactivatedMessage : ValueChangedMessage<bool>
    {
        public SettingsWindowDeactivatedMessage() : base(true)
        {
        }
    }

    public class ScrollTransfersToItemMessage : ValueChangedMessage<object>
    {
        /// <summary>
        /// Carries any object and is null by default, so receivers must cast the value themselves.
        /// </summary>
        public ScrollTransfersToItemMessage(object value = null) : base(value)
        {
        }
    }

    public class UpdateContextMenuMessage : ValueChangedMessage<bool>
    {
        public UpdateContextMenuMessage() : base(true)
        {
        }
    }

    public class NoFilesFoundToDownloadMessage : ValueChangedMessage<bool>
    {
        public NoFilesFoundToDownloadMessage() : base(true)
        {
        }
    }
}
