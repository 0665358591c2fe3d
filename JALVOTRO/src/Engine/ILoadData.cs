/*
 * Contract for named, disposable, saveable data with a settable ID, set up from a definition
 * through Load and EndLoad.
 */
using PriraVio.DefReader;
using System;

namespace JALVOTRO.Engine;

public interface ILoadData : IDisposable, IDataSave, INamedData
{
int ID { get; set; }
void Load(DefValueArray definition, GameEngineData data);
void EndLoad(DefValueArray definition, GameEngineData data);
}
