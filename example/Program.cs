using DropCrate.Example;

// The host: the world is built and the plugin loaded, then each typed line runs in a frame; the
// end of input is the game's exit.
var world = new World();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    world.Do(line);
}
world.Exit();
