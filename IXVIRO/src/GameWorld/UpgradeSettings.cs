/*
 * Captures a vehicle's upgrade data as a byte array and can apply it to a vehicle later. The first
 * constructor packs a SavingHeader and the vehicle part into a named multipart stream tagged "h";
 * Apply unpacks both parts by name and passes them to the vehicle. GetData and SetData store the
 * array as a length followed by its bytes.
 */
using System.IO;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld;

public class UpgradeSettings
{
    private byte[]? data;

    public UpgradeSettings(VehicleBaseUser vehicle, GameScene scene)
    {
        var h = new SavingHeader(Main.Version_data, Main.Version_game, scene.Demo);

        MultiPartSavingStream multi = new MultiPartSavingStream();

        vehicle.GetUpgradeData(h, multi.Add("vehicle"));

        // Parts are fetched by name in Apply, so writing the header after the vehicle part does no
        // harm.
        h.GetData(multi.Add("header"));

        var s = new MemoryStream();
        multi.Write(s, "h");

        this.data = s.ToArray();
        s.Dispose();
    }

    public UpgradeSettings(SavingHeader header, ReadingStream stream)
    {
        this.SetData(header, stream);
    }

    public void Apply(VehicleBaseUser vehicle, GameScene scene)
    {
        var s = new MemoryStream(this.data);

        var multi = MultiPartReadingStream.Get(s, "h");
        var header = new SavingHeader(multi.GetPart("header"), scene.Engine.Data);

        var str = multi.GetPart("vehicle");

        vehicle.SetUpgradeData(header, str, scene);
        s.Dispose();
    }

    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += this.data.Length;
        stream.AddBytes(this.data);
    }

    private void SetData(SavingHeader header, ReadingStream stream)
    {
        this.data = new byte[(int)stream];

        for (int i = 0; i < this.data.Length; i++)
            this.data[i] = stream;
    }
}
