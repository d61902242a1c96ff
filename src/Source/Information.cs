/*
 * Shows the running assembly's file version with a V prefix.
 */
using DorteRo.System;
using System;
using Microsoft.MediaCenter.UI;

namespace ISDBMail
{
    public class Information : ModelItem
    {
        static public String ProgramVersion
        {
            get { return "V" + ProgramInformation.GetVersion(); }
        }
    }
}
