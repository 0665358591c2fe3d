/*
 * Contract for objects that exchange data with a saving header and section, named by section and
 * type.
 */
namespace JALVOTRO.Engine;

public interface IDataSave
{
string Saving_section { get; }
string Type_name { get; }

void GetData(DataSavingHeader header, DataSavingSection section);
void SetData(DataSavingHeader header, DataSavingSection section);
}
