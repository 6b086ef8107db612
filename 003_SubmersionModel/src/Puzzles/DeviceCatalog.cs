/*
 * Builds one read-only lookup from each type's Name to a single shared instance. ToDictionary
 * throws during type initialisation if two types report the same name.
 */
using System.Collections.Generic;
using System.Linq;

// Every device type, by its name.
namespace Submersion.Model.Puzzles
{
    public static class DeviceCatalog
    {
        /// <summary>
        /// Every device of a type shares this one instance, so per-device data must live in engine
        /// state, not in fields.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, DeviceType> Types = new DeviceType[]
        {
            new Door(), new ManualOverride(), new ShedTerminal(), new DocumentDevice(), new Keypad(),
            new WordKeypad(), new Dials(), new Receptacle(), new Lever(), new Button(), new Valve(),
            new Timer(), new HoldTimer(), new Display(), new HazardZone(), new AirlockVent(),
            new Breaker(), new AccessConsole(), new AdvisorStation(), new BreachConsole(), new Gather(),
            new Gate(), new Leak(), new Container(), new FloorClock(), new PowerZone(), new Fire()
        }.ToDictionary(t => t.Name);
    }
}
