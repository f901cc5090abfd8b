/*
 * Carries folder and message parameters as plain properties with no behaviour; every list starts
 * empty rather than null, and every other field has a default.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Security.Cryptography;

namespace qualetro.Pages.user {
    public class SetFlagsRequest
    {
        public string? Folder { get; set; }
        /// <summary>
        /// Message ids are strings here, whereas MoveMessagesRequest takes integers.
        /// </summary>
        public List<string> Uids { get; set; } = new();
        public string? Flag { get; set; }
        /// <summary>
        /// Defaults to true when no value is supplied.
        /// </summary>
        public bool IsSet { get; set; } = true;
    }

    public class MoveMessagesRequest
    {
        public string? Folder { get; set; }
        public string? TargetFolder { get; set; }
        public List<int> Uids { get; set; } = new();
    }

    public class MessageInfoRequest
    {
        public string? Folder { get; set; }
        /// <summary>
        /// Stays -1 when no Uid is supplied.
        /// </summary>
        public int Uid { get; set; } = -1;
        public bool ToAll { get; set; } = false;
    }

    public class AddFolderRequest
    {
        public string? NewName { get; set; }
    }

    public class DeleteFolderRequest {
        public string? FolderName { get; set; }
    }

    public class RenameFolderRequest
    {
        public string? OldName { get; set; }
        public string? NewName { get; set; }
    }

}
