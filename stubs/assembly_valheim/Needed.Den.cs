// Stand-in for the game's networked views (assembly_valheim's ZNetView), the part the pirate den's moving parts rest
// on: a built piece with no body of its own keeps its record's place when its transform is moved (in the game only a
// ZSyncTransform writes a moved object's place), so the den's grate and bridge move from their rest pose each frame.
// (World.cs: a heightmap given build data, as a den's island ground is, has the build's heights, as the game builds them.)
public partial class ZNetView
{
    private bool? m_still;
}
