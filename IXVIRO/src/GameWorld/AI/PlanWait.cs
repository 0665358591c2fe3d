using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.AI;

/// <summary>
/// An idle plan where the computer wait for something to do.
/// </summary>
public class PlanWait : IAIPlan
{
    /// <summary>
    /// When this time is reach, then the plan is over.
    /// </summary>
    private int seconds;

    /// <summary>
    /// Has this plan been fully finished?
    /// </summary>
    public bool Completed => seconds <= 0;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public PlanWait(int seconds)
    {
        this.seconds = seconds;
    }

    /// <summary>
    /// Construct this plan from stream.
    /// </summary>
    public PlanWait(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
    {
        SetData(header, stream, scene, company);
    }
    
    /// <summary>
    /// Think about something,
    /// </summary>
    public void Update(Company company, GameScene scene)
    {
        // The count is in game seconds taken from the session delta; think steps are used up so
        // nothing else runs this tick.
        seconds -= scene.Session.Delta;
        company.AI.think_steps = 0;
    }

    /// <summary>
    /// Get the next plan. Is null on none.
    /// </summary>
    public IAIPlan GetNext(Company company, GameScene scene)
    {
        // Returns null so the AI falls back to its default next plan.
        return null;
    }

    /// <summary>
    /// Get the data.
    /// </summary>
    public void GetData(SavingHeader header, SavingStream stream)
    {
        // Type tag 0 identifies this plan when it is loaded.
        stream += (byte)0;//ID
        stream += seconds;
    }

    /// <summary>
    /// Set the data.
    /// </summary>
    public void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
    {
        seconds = stream;
    }
}
