/*
 * Action driven through Update, queried by Finished, and ended by Close.
 */
namespace IXVIRO.GameWorld;

public interface IOverrideAction
{
    void Update();
    bool Finished();
    void Close();
}
