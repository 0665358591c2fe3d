/*
 * Holds a sound effect with volume, priority and an optional replay cooldown. EndLoad loads the
 * SoundEffect and, when timer is positive, registers it for per-frame start updates. Can_play is
 * true once time_passed reaches timer; MarkPlayed resets the count and UpdateStart adds frame time
 * until it catches up. For example, with timer 0.5 and 16 ms frames, about 32 frames must pass
 * before the sound can play again.
 */
using Microsoft.Xna.Framework.Audio;
using JALVOTRO.Utility;
using PriraVio.DefReader;

namespace JALVOTRO.Engine;

public class GameSound : ILoadData, IDataSave, IUpdateStart
{
    private SoundEffect sound;
    private string path;
    private float timer, time_passed;

    public int ID { get; set; }
    public string Name { get; private set; }
    public float Volume { get; private set; }
    public int Priority { get; private set; }
    public string Saving_section => "Sounds";
    public string Type_name => "sound";
    /// <summary>
    /// With timer 0, this is true as soon as the object is created, because time_passed starts at
    /// 0.
    /// </summary>
    public bool Can_play => time_passed >= timer;
    public GameSound()
    {
    }
    public void Load(DefValueArray definition, GameEngineData data)
    {
        Name = definition.Name;
        Volume = definition.GetFloat("volume", 1);
        Priority = definition.GetInt("priority", 0);
        path = definition.GetPathString("path", "");
        timer = definition.GetFloat("timer", 0);
    }
    public void EndLoad(DefValueArray definition, GameEngineData data)
    {
        sound = data.Content.Load<SoundEffect>(path);
        if (timer > 0)
            data.Update_start.Add(this);
    }
    public void Dispose()
    {
        sound?.Dispose();
    }
    public SoundEffect Get()
    {
        return sound;
    }
    public void UpdateStart(GameEngine engine)
    {
        if (!Can_play)
        {
            // Delta is divided by 1000 to count seconds. Time is added only while the sound is
            // blocked, so the counter stops growing once it can play.
            time_passed += engine.Metrics.Delta / 1000f;
        }
    }
    public void MarkPlayed()
    {
        time_passed = 0;
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        // Only the name, path, volume and priority are saved; SetData reads them back in this same
        // order.
        _ = section.S_Stream + Name + path + Volume + Priority;
    }
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream reader = section.R_Stream;
        Name = reader;
        path = reader;
        Volume = reader;
        Priority = reader;
    }
}
