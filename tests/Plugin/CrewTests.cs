using System.IO;
using System.Linq;
using Xunit;

// Issue 8 (K8): kerbals move within a colony (Crew window), between a landed vessel and a habitat (Colony Crew Transfer)
// and from EVA (Enter Colony Habitat), played through the host runner; the saved game shows where each one is.
public class CrewTests
{
    // Moonbase on the Mun: habitat h1 (Bob, Val), habitat h2 (Bill), its flag, and Mun Lander (active) with Jebediah aboard.
    const string Save = @"GAME
{
	Mode = SANDBOX
	SCENARIO
	{
		name = ColonyScenario
		COLONY
		{
			id = c1
			name = Moonbase
			body = Mun
			lat = 0.1
			lon = -74.5
			radius = 100
			anchor = 14b113d3-efa6-4eb1-8e6d-2ee7cef15bb4
			storage = 3
		}
		OBJECT
		{
			id = h1
			colony = c1
			shape = Structure.Habitat
			body = Mun
			lat = 0.1
			lon = -74.499
			crew = Bob Kerman
			crew = Val Kerman
		}
		OBJECT
		{
			id = h2
			colony = c1
			shape = Structure.Habitat
			body = Mun
			lat = 0.1
			lon = -74.501
			crew = Bill Kerman
		}
	}
	FLIGHTSTATE
	{
		activeVessel = 1
		VESSEL
		{
			pid = 14b113d3efa64eb18e6d2ee7cef15bb4
			name = Moonbase
			type = Flag
			sit = LANDED
			lat = 0.1005
			lon = -74.5
			ORBIT { REF = 2 }
			PART { name = flag }
		}
		VESSEL
		{
			name = Mun Lander
			sit = LANDED
			lat = 0.1003
			lon = -74.5003
			ORBIT { REF = 2 }
			PART { name = mk1pod
crew = Jebediah Kerman }
		}
	}
	ROSTER
	{
		KERBAL { name = Jebediah Kerman }
		KERBAL { name = Bill Kerman }
		KERBAL { name = Bob Kerman
trait = Scientist
experienceLevel = 1 }
		KERBAL { name = Val Kerman
experienceLevel = 5 }
		KERBAL { name = Ann Kerman }
		KERBAL { name = Dan Kerman }
		KERBAL { name = Eve Kerman }
		KERBAL { name = Gus Kerman }
		KERBAL { name = Kim Kerman }
	}
}";

    // Both habitats full.
    static readonly string Full = Save.Replace("crew = Val Kerman", "crew = Val Kerman\ncrew = Ann Kerman\ncrew = Dan Kerman")
        .Replace("crew = Bill Kerman", "crew = Bill Kerman\ncrew = Eve Kerman\ncrew = Gus Kerman\ncrew = Kim Kerman");

    // Plays the script ('|' between commands) after the crew buttons' first check, saves; returns the output and the saved GAME.
    static string Play(string sfs, string script, out ConfigNode game)
    {
        string saved = Path.Combine(Disk.Dir(), "out.sfs");
        string output = KspRun.Run(sfs, "FLIGHT", "frames 12\n" + script.Replace("|", "\n") + "\nsave " + saved + "\n");
        game = ConfigNode.Load(saved)?.GetNode("GAME");
        Assert.True(game != null, output);
        return output;
    }

    static string Crew(ConfigNode game, string hab) => string.Join(",", KspRun.Scenario(game, "ColonyScenario")
        .GetNodes("OBJECT").Single(o => o.GetValue("id") == hab).GetValues("crew"));

    static ConfigNode[] Vessels(ConfigNode game) => game.GetNode("FLIGHTSTATE").GetNodes("VESSEL");

    static string Aboard(ConfigNode game, string vessel) => string.Join(",", Vessels(game).Single(v => v.GetValue("name") == vessel).GetNode("PART").GetValues("crew"));

    [Fact]
    public void CrewWindowMovesAndSwapsKerbalsAndEscOrRightClickCancels()
    {
        // Bob (seat 1 of h1) is dragged to h2's free seat: Esc cancels, a right click cancels, then the drop moves him;
        // then Val, now in seat 1 of h1, is dropped on Bill (seat 1 of h2) and the two swap.
        string output = Play(Save, "toolbar 1|click Who lives here; move crew between habitats|gui|click Move crew...|"
            + "mouse 736 235|mouse down|mouse 900 339|key Escape|mouse up|"
            + "mouse 736 235|mouse down|mouse 900 339|mouse down 1|mouse up 1|mouse up|"
            + "mouse 736 235|mouse down|mouse 900 339|mouse up|"
            + "mouse 736 235|mouse down|mouse 736 339|mouse up", out ConfigNode game);

        Assert.Contains("Label \"Habitat: Bob Kerman (Scientist, level 1), Val Kerman (Pilot, level 5)\"", output);
        Assert.Contains("[screen] Bob Kerman moved to the Habitat.", output);
        Assert.Equal(new[] { "Bill Kerman", "Val Kerman,Bob Kerman" }, new[] { Crew(game, "h1"), Crew(game, "h2") });
    }

    [Theory]
    [InlineData("menu Mun Lander|event Colony Crew Transfer|click Jebediah Kerman  ->  Habitat (2/4)",
        "Jebediah Kerman moved into the Habitat.", "Mun Lander", "", "Bob Kerman,Val Kerman,Jebediah Kerman")]
    [InlineData("land Hopper at Mun 0.1002 -74.5|frames 12|menu Hopper|event Colony Crew Transfer|click Val Kerman  <-  Habitat",
        "Val Kerman boarded Hopper.", "Hopper", "Val Kerman", "Bob Kerman")]
    public void ColonyCrewTransferMovesAKerbalBetweenVesselAndHabitat(string script, string message, string vessel, string aboard, string h1)
    {
        string output = Play(Save, script, out ConfigNode game);

        Assert.Contains("[screen] " + message, output);
        Assert.Equal(new[] { aboard, h1 }, new[] { Aboard(game, vessel), Crew(game, "h1") });
    }

    [Fact]
    public void KerbalOnEvaEntersAHabitatAndControlGoesToTheFlag()
    {
        string output = Play(Save, "eva Jebediah Kerman|frames 12|menu Jebediah Kerman|event Enter Colony Habitat|click Enter the Habitat (1/4)|frames 3", out ConfigNode game);

        Assert.Contains("[screen] Jebediah Kerman moved into the Habitat.", output);
        Assert.Equal("Bill Kerman,Jebediah Kerman", Crew(game, "h2"));
        Assert.DoesNotContain(Vessels(game), v => v.GetValue("name") == "Jebediah Kerman");
        Assert.Equal("Moonbase", Vessels(game)[int.Parse(game.GetNode("FLIGHTSTATE").GetValue("activeVessel"))].GetValue("name"));
    }

    [Theory]
    [InlineData(true, "menu Mun Lander|event Colony Crew Transfer|gui", "Nothing to move: the colony's habitats are full or empty, or Mk1 Command Pod has no free seat.")]
    [InlineData(true, "eva Jebediah Kerman|frames 12|menu Jebediah Kerman|event Enter Colony Habitat|gui", "Every habitat in this colony is full.")]
    // Two dialogs opened on an empty pod: the second boarding finds it full.
    [InlineData(false, "land Hopper at Mun 0.1002 -74.5|frames 12|menu Hopper|event Colony Crew Transfer|event Colony Crew Transfer|"
        + "click Bob Kerman  <-  Habitat|click Val Kerman  <-  Habitat", "Mk1 Command Pod is full.")]
    public void AFullHabitatOrPartRefusesWithAMessage(bool full, string script, string message)
    {
        string output = Play(full ? Full : Save, script, out ConfigNode game);

        Assert.Contains(message, output);
        Assert.Contains("Val Kerman", Crew(game, "h1"));
    }
}
