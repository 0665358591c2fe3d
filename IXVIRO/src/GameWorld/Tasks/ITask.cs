/*
 * Task exposing progress, header, state text and a bonus flag, driven by a Session through
 * selection, updates, monthly ticks and language changes, adding tooltip info and saving itself.
 */
using IXVIRO.Data.Entities;
using IXVIRO.UI;
using JALVOTRO.Utility;
using System;

namespace IXVIRO.GameWorld.Tasks
{
    public interface ITask
    {
        float Progress { get; }
        string Header { get; }
        string State { get; }
        bool Bonus { get; }

        void LanguageChange(Session session);
        void Select(Session session);
        void Update(Session session);
        void NextMonth(Session session);
        bool Finished(Session session);

        void AddInfo(TooltipPreset tooltip, GameScene scene);

        void GetData(SavingHeader header, SavingStream stream);
    }
}
