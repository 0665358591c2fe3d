using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.AI
{
    /// <summary>
    /// Series of actions with steering values to go towards certain objectives.
    /// </summary>
    public interface IAIPlan
    {
        /// <summary>
        /// Returns true if this plan does not require an update (AI will find a next plan)
        /// </summary>
        bool Completed { get; }

        /// <summary>
        /// AI Object will send it's company and scene throughout the process as plans are updated
        /// </summary>
        void Update(Company company, GameScene scene);

        /// <summary>
        /// After completion, the next plan is taken by the following method to save on memory instead of keeping an Array of them
        /// </summary>
        IAIPlan GetNext(Company company, GameScene scene);

        /// <summary>
        /// Writes the plan's own progress, so a loaded plan resumes where it stopped.
        /// </summary>
        void GetData(SavingHeader header, SavingStream stream);

        /// <summary>
        /// Company and scene are passed in because the saved stream holds only the plan's own
        /// fields.
        /// </summary>
        void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company);
    }
}
