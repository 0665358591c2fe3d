/*
 * A company-tagged command, comparable through Same, applied to a GameScene and saved or restored
 * through streams.
 */
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Commands
{
    public interface ICommand
    {
        int Sort_id { get; }
        byte ID { get; }
        ushort Company { get; }
        bool Same(ICommand command);
        void Apply(GameScene scene);

        void GetData(SavingHeader header, SavingStream stream);
        void SetData(SavingHeader header, ReadingStream stream, GameScene scene);
    }
}
