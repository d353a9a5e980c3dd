/*
 * Mailbox folders a message can be listed under, from Inbox through Starred; each Display name
 * matches its member name exactly, so either can be used as the label.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;

public enum EmailFolder
{
    [Display(Name="Inbox")]
    Inbox,
    
    [Display(Name="SentItems")]
    SentItems,
    
    [Display(Name="Archive")]
    Archive,
    
    [Display(Name="Trash")]
    Trash,
    
    [Display(Name="Junk")]
    Junk,
    
    [Display(Name="Drafts")]
    Drafts,
    
    [Display(Name="SendLater")]
    SendLater,
    
    [Display(Name="Starred")]
    Starred
}
