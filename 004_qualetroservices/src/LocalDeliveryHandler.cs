/*
 * Stores a raw message as an .eml file in an account's INBOX folder under the configured storage
 * root, creating the folder if needed, and returns the file's generated name.
 */
using qualetro.data;
using qualetro.utils;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace qualetro.services
{
    public class LocalDeliveryHandler : ILocalDeliveryHandler
    {
        #region Variables 

        private Microsoft.Extensions.Configuration.IConfiguration configuration;

        #endregion

        #region Constructors

        public LocalDeliveryHandler(Microsoft.Extensions.Configuration.IConfiguration config)
        {
            this.configuration = config;
        }

        #endregion

        #region Public Methods

        public string Deliver(Account account, string mailData)
        {
            // If "Storage:Data" is unset, the empty root makes the path relative to the current
            // directory.
            var folderPath = StringUtils.NormalizePath(Path.Combine(configuration.GetValue<string>("Storage:Data") ?? "", account.ParentGroupId, account.Id, "INBOX"), false);
            if (!Directory.Exists(folderPath))
            {
                // Create directory folder.
                Directory.CreateDirectory(folderPath);
            }

            // Create a unique email file name.
            var newFileName = Guid.NewGuid().ToString("n");
            string workPath = StringUtils.NormalizePath(Path.Combine(folderPath, newFileName + ".eml"), true);
            // This overwrites any existing file at that path.
            File.WriteAllText(workPath, mailData);

            // The caller gets the name without the ".eml" extension.
            return newFileName;
        }

        #endregion
    }
}
