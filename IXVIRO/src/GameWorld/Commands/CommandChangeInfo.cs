/*
 * Applies one change to a company's name, colours or logo. The change is stored as one string
 * whose first character picks the kind: 'n' plus the new name, 'c' plus two hex colours joined by
 * ':', or 'l' plus a logo index. Apply decodes the string and either edits the existing
 * CompanyCustom info or replaces the generated info with a new CompanyCustom that copies the other
 * fields.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;
using IXVIRO.Data;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandChangeInfo : ICommand
    {
        public byte ID => 7;

        #region -- Parameters --

        public ushort Company { get; private set; }

        public string Command { get; private set; }

        /// <summary>
        /// Uses the bare company index as the key.
        /// </summary>
        public int Sort_id => Company;

        #endregion

        #region -- Init --

        public CommandChangeInfo(ushort company, string name)
        {
            Company = company;
            Command = "n" + name;
        }

        public CommandChangeInfo(ushort company, Color main, Color secondary)
        {
            Company = company;
            Command = "c" + JALVOTRO.Utility.ColorUtility.GetHex(main) + ':' + JALVOTRO.Utility.ColorUtility.GetHex(secondary);
        }

        public CommandChangeInfo(ushort company, int logo)
        {
            Company = company;
            Command = "l" + logo;
        }

        public CommandChangeInfo(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);

        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];

            // Trim().Length > 1 rejects a name that is empty or made only of whitespace, such as
            // "n  "; an accepted name is stored untrimmed.
            if (Command.StartsWith('n') && Command.Trim().Length > 1)
            {
                if (company.Info is CompanyCustom)
                    ((CompanyCustom)company.Info).Rename(Command.Substring(1));
                else
                {
                    var new_info = new CompanyCustom(Command.Substring(1), company.Info.Color_main, company.Info.Color_secondary, company.Info.Logo);

                    company.OverrideInfo(new_info);
                }
            }
            else if (Command.StartsWith('c') && Command.Contains(':'))
            {
                // The Contains(':') check above ensures the split gives at least two parts.
                var cl = Command.Substring(1).Split(':');

                Color main = JALVOTRO.Utility.ColorUtility.GetColorFromHex(cl[0]), second = JALVOTRO.Utility.ColorUtility.GetColorFromHex(cl[1]);

                if (company.Info is CompanyCustom)
                    ((CompanyCustom)company.Info).ChangeColor(main, second);
                else
                {
                    var new_info = new CompanyCustom(company.Info.Name, main, second, company.Info.Logo);

                    company.OverrideInfo(new_info);
                }
            }
            else if (Command.StartsWith('l') && Command.Length > 1)
            {
                // A logo that is not a number, or that falls outside Logos_back, ends the order
                // without marking info as changed.
                if (!int.TryParse(Command.Substring(1), out int logo) || logo < 0 || logo >= MainData.Logos_back.Length) return;

                if (company.Info is CompanyCustom)
                    ((CompanyCustom)company.Info).ChangeLogo(logo);
                else
                {
                    var new_info = new CompanyCustom(company.Info.Name, company.Info.Color_main, company.Info.Color_secondary, logo);

                    company.OverrideInfo(new_info);
                }
            }

            // Set whenever Apply gets this far, even when the string matched no branch.
            scene.Session.Commands.company_info_changed = true;
        }

        /// <summary>
        /// Two edits are duplicates only when their encoded strings match exactly, whatever the
        /// company.
        /// </summary>
        public bool Same(ICommand command) => ((CommandChangeInfo)command).Command == Command;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += Command;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;
            Command = stream;
        }

        #endregion
    }
}
