/*
 * Operates on channel trees in which each Channel holds its children in SubChannels, and each
 * method recurses depth-first through them. The service keeps no state of its own. It works
 * directly on the lists passed in: RemoveChannel and SortChannels change them in place, while
 * FindChannel and GetAllChannels only read them.
 */
using ZentaTec.Shared.Models;

namespace ZentaTec.Server.Services;

public class ChannelService
{
    /// <summary>
    /// A channel is checked before its subchannels, and the first Id match in depth-first order is
    /// returned. It returns null if no channel matches.
    /// </summary>
    public Channel? FindChannel(List<Channel> channels, string channelId)
    {
        foreach (var channel in channels)
        {
            if (channel.Id == channelId)
                return channel;
            
            var found = FindChannel(channel.SubChannels, channelId);
            if (found != null)
                return found;
        }
        return null;
    }
    
    public List<Channel> GetAllChannels(List<Channel> channels)
    {
        var result = new List<Channel>();
        CollectChannels(channels, result);
        return result;
    }
    
    /// <summary>
    /// Pre-order flattening: each parent is added before its children, so a tree A{B,C}, D gives A,
    /// B, C, D.
    /// </summary>
    private void CollectChannels(List<Channel> channels, List<Channel> result)
    {
        foreach (var channel in channels)
        {
            result.Add(channel);
            CollectChannels(channel.SubChannels, result);
        }
    }
    
    /// <summary>
    /// Only the first match is removed, and its whole subtree goes with it. The return value tells
    /// whether anything was removed.
    /// </summary>
    public bool RemoveChannel(List<Channel> channels, string channelId)
    {
        for (int i = 0; i < channels.Count; i++)
        {
            if (channels[i].Id == channelId)
            {
                channels.RemoveAt(i);
                return true;
            }
            
            if (RemoveChannel(channels[i].SubChannels, channelId))
                return true;
        }
        return false;
    }
    
    public void SortChannels(List<Channel> channels)
    {
        // List.Sort is not stable, so siblings with equal Position may end up in any order.
        channels.Sort((a, b) => a.Position.CompareTo(b.Position));
        
        foreach (var channel in channels)
        {
            SortChannels(channel.SubChannels);
        }
    }
}
