/*
 * Splits one IMAP command line into a tag, a command word and its arguments whenever CmdString is
 * set, including from the constructor.
 */
using qualetro.utils;

namespace qualetro.services
{
   public class ImapCommand
   {
      public string Tag { get; set; }
      public string Command { get; set; }
      public string Arguments { get; set; }

      public ImapCommand(string cmdString)
      {
         CmdString = cmdString;
      }

      public string CmdString
      {
         // Rebuilds only the tag and the command, so the arguments are not part of the returned
         // text.
         get { return Tag + " " + Command; }
         set
         {
            if (string.IsNullOrEmpty(value))
            {
               Tag = "";
               Command = "";
               return;
            }

            // fp must be above zero, so a line with no space, or one starting with a space, is
            // kept whole as the Tag with an empty Command.
            var fp = value.IndexOf(' ');
            if (fp > 0)
            {
               Tag = value.Substring(0, fp).Trim();
               var cmdStr = value.Substring(fp).Trim();
               // special case to handle SASL claim responses that have a space inside them
               if (cmdStr.ToLower().StartsWith("authenticate "))
               {
                  // The first space is replaced with an underscore so the mechanism joins the
                  // command word: "A1 AUTHENTICATE PLAIN abc" gives Command "AUTHENTICATE_PLAIN",
                  // with "abc" as the arguments.
                  var fpSasl = cmdStr.IndexOf(' ');
                  if (fpSasl > 0)
                  {
                     cmdStr = cmdStr.Substring(0, fpSasl) + "_" + cmdStr.Substring(fpSasl + 1);
                  }
               }

               var sp = cmdStr.IndexOf(' ');
               if (sp > -1)
               {
                  Command = cmdStr.Substring(0, sp).Trim();
                  Arguments = StringUtils.Unbracket(cmdStr.Substring(sp).Trim());
               }
               else
               {
                  Command = cmdStr;
                  Arguments = "";
               }
            }
            else
            {
               Tag = value;
               Command = "";
            }
         }
      }
   }
}
