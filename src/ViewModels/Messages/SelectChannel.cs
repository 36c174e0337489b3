/*
 * Message naming the channel to select by Guid; each ChannelDefinitionLineViewModel compares it
 * with its own channel.
 */
using System;

namespace Maps.UI.ViewModels.Messages
{
    public class SelectChannel
    {
        public Guid ChannelGuid { get; set; }
    }
}
