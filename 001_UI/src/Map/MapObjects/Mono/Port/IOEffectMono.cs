/*
 * Shows direction markers around a port. Each of the four sides has one GameObject per IOType:
 * Out, In, HarvestOut, HarvestIn and None. SetEffects first clears markers through HideAll, then
 * turns on at most one marker per side, chosen by GetEffect from the IOPorts settings. Each
 * group's bool flag decides only whether HideAll touches that group; it never stops SetEffects
 * from turning a marker on. Awake runs HideAll so that flagged groups start hidden.
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class IOEffectMono : MonoBehaviour
    {
        //Out
        [SerializeField] private bool _hasOut = true;
        /// <summary>
        /// North, east, south and west markers for IOType.Output. Any of them may be left
        /// unassigned, and that side then shows nothing for Output.
        /// </summary>
        [SerializeField] private GameObject _northOut;
        [SerializeField] private GameObject _eastOut;
        [SerializeField] private GameObject _southOut;
        [SerializeField] private GameObject _westOut;

        //In
        [SerializeField] private bool _hasIn = true;
        /// <summary>
        /// Markers returned by GetEffect for IOType.Input.
        /// </summary>
        [SerializeField] private GameObject _northIn;
        [SerializeField] private GameObject _eastIn;
        [SerializeField] private GameObject _southIn;
        [SerializeField] private GameObject _westIn;

        //HarvestOut
        [SerializeField] private bool _hasHarvestOut = true;
        /// <summary>
        /// Markers returned for IOType.HarvestableOutput.
        /// </summary>
        [SerializeField] private GameObject _northHarvestOut;
        [SerializeField] private GameObject _eastHarvestOut;
        [SerializeField] private GameObject _southHarvestOut;
        [SerializeField] private GameObject _westHarvestOut;

        //HarvestIn
        [SerializeField] private bool _hasHarvestIn = true;
        /// <summary>
        /// Markers returned for IOType.HarvestableInput.
        /// </summary>
        [SerializeField] private GameObject _northHarvestIn;
        [SerializeField] private GameObject _eastHarvestIn;
        [SerializeField] private GameObject _southHarvestIn;
        [SerializeField] private GameObject _westHarvestIn;

        //None
        [SerializeField] private bool _hasNone = true;
        /// <summary>
        /// Markers returned for IOType.None, so even a side with no port can show a marker.
        /// </summary>
        [SerializeField] private GameObject _northNone;
        [SerializeField] private GameObject _eastNone;
        [SerializeField] private GameObject _southNone;
        [SerializeField] private GameObject _westNone;

        private void Awake()
        {
            HideAll();
        }

        private void HideAll()
        {
            // Returns early when this component's object has already been destroyed.
            if (!gameObject) return;

            // A cleared flag skips the whole group, so its markers keep whatever active state they
            // had, including one that SetEffects switched on earlier.
            if (_hasOut)
            {
                _northOut?.SetActive(false);
                _eastOut?.SetActive(false);
                _southOut?.SetActive(false);
                _westOut?.SetActive(false);
            }

            if (_hasIn)
            {
                _northIn?.SetActive(false);
                _eastIn?.SetActive(false);
                _southIn?.SetActive(false);
                _westIn?.SetActive(false);
            }

            // On by default, so harvest-output markers are hidden unless the flag is cleared.
            if (_hasHarvestOut)
            {
                _northHarvestOut?.SetActive(false);
                _eastHarvestOut?.SetActive(false);
                _southHarvestOut?.SetActive(false);
                _westHarvestOut?.SetActive(false);
            }

            if (_hasHarvestIn)
            {
                _northHarvestIn?.SetActive(false);
                _eastHarvestIn?.SetActive(false);
                _southHarvestIn?.SetActive(false);
                _westHarvestIn?.SetActive(false);
            }

            // On by default, so None markers are hidden by HideAll before a later SetEffects.
            if (_hasNone)
            {
                _northNone?.SetActive(false);
                _eastNone?.SetActive(false);
                _southNone?.SetActive(false);
                _westNone?.SetActive(false);
            }
        }

        public void SetEffects(IOPort.IOPorts settings)
        {
            if (!gameObject) return;
            // Hiding first means that a side whose type changed loses its old marker before the
            // new one shows.
            HideAll();

            // Indexes 0 to 3 are cast to Direction4. An index that is not North, East, South or
            // West gets null from GetEffect and is skipped.
            for (var i = 0; i < 4; i++)
            {
                var direction = (Directions.Direction4)i;
                // settings is read through its Direction4 indexer, one IOType per side.
                var settingType = settings[direction];
                var effect = GetEffect(direction, settingType);

                // Unassigned markers come back null and fail Unity's check, so that side stays
                // blank.
                if (effect) effect.SetActive(true);
            }
        }

        private GameObject GetEffect(Directions.Direction4 direction4, IOPort.IOType ioType)
        {
            // The outer switch picks the side and the inner one picks the marker for the type. Any
            // other direction or type yields null. Example: East with HarvestableInput returns
            // _eastHarvestIn.
            return direction4 switch
            {
                Directions.Direction4.North => ioType switch
                {
                    IOPort.IOType.None => _northNone,
                    IOPort.IOType.Input => _northIn,
                    IOPort.IOType.Output => _northOut,
                    IOPort.IOType.HarvestableInput => _northHarvestIn,
                    IOPort.IOType.HarvestableOutput => _northHarvestOut,
                    _ => null
                },

                Directions.Direction4.East => ioType switch
                {
                    IOPort.IOType.None => _eastNone,
                    IOPort.IOType.Input => _eastIn,
                    IOPort.IOType.Output => _eastOut,
                    IOPort.IOType.HarvestableInput => _eastHarvestIn,
                    IOPort.IOType.HarvestableOutput => _eastHarvestOut,
                    _ => null
                },

                Directions.Direction4.South => ioType switch
                {
                    IOPort.IOType.None => _southNone,
                    IOPort.IOType.Input => _southIn,
                    IOPort.IOType.Output => _southOut,
                    IOPort.IOType.HarvestableInput => _southHarvestIn,
                    IOPort.IOType.HarvestableOutput => _southHarvestOut,
                    _ => null
                },

                Directions.Direction4.West => ioType switch
                {
                    IOPort.IOType.None => _westNone,
                    IOPort.IOType.Input => _westIn,
                    IOPort.IOType.Output => _westOut,
                    IOPort.IOType.HarvestableInput => _westHarvestIn,
                    IOPort.IOType.HarvestableOutput => _westHarvestOut,
                    _ => null
                },

                _ => null
            };
        }
    }
}
