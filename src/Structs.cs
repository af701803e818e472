/*
 * Plain data holders: a ChatStore lists UserMessages, each pairing a user id with its MessageTxt
 * entries and an unread count; lists start empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class MessageTxt
{
    public string Username { get; set; }
    public string Content { get; set; }
}
public class UserMessages
{
    public string UserId { get; set; }
    public List<MessageTxt> Messages { get; set; } = new List<MessageTxt>();
    public int TotalUnread { get; set; }
}

public class ChatStore
{
    public List<UserMessages> Users { get; set; } = new List<UserMessages>();
}
