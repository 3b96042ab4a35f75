/*
 * Drives the office operate panel by building one button per patron from a template cell, tracking
 * the selected patron, and routing buttons to the connection UI or to factory development
 * preparation. Initialize must run once before use. It clones the template, wires each clone's
 * click to open the connection UI for that patron and refresh the highlights, and then wires the
 * factory and connection buttons. _selectedPatron is the shared state read by the connection
 * button and by cell highlighting.
 */
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Cysharp.Threading.Tasks;
using UI.Interaction;
using UI.OfficeUI;
using UI.OfficeUI.Cell;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Sounds;

namespace UI.OfficeUI
{
    public class OperateUIController : OfficeUIBaseController
    {
        [SerializeField] private ConnectionUIController _connectionUIController;
        [FormerlySerializedAs("_patronSelectionUIManager")]
        [SerializeField] private PrepareGameUIManager _prepareGameUIManager;
        [SerializeField, Header("工場開発以外のボタンにつけたCanvas")] private List<CanvasGroup> _canvasesNotMainGameButtons;
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private ButtonCellConnectionPatron _patronCell;
        [SerializeField] private LayoutGroup _layoutPatron;
        [SerializeField] private UnlockPerkHoverPresenter _unlockPerkHoverPresenter;
        [SerializeField] private Button _buttonFactoryPrep;
        [SerializeField] private Button _buttonConnection;
        [SerializeField] private Button _buttonTutorial;

        /// <summary>
        /// Gehenna is the selection until a patron is chosen, so the connection button opens
        /// Gehenna if pressed first.
        /// </summary>
        private Patron _selectedPatron = Patron.Gehenna;
        /// <summary>
        /// Keyed by patron; TryAdd keeps the first cell if a patron repeats in ALL_PATRONS.
        /// </summary>
        private Dictionary<Patron, ButtonCellConnectionPatron> _patronCells = new();

        public void Initialize()
        {
            // The template is active while it is cloned and is deactivated afterwards, so only the
            // clones remain visible.
            _patronCell.gameObject.SetActive(true);
            foreach (var patron in Patrons.ALL_PATRONS)
            {
                var cell = UIInputFactory.Create<ButtonCellConnectionPatron>(_inputView.GenerationOwner, _patronCell, _layoutPatron.transform);
                cell.ConfigureInput(_inputView);
                cell.Initialize(patron, _unlockPerkHoverPresenter);
                var button = cell.Button;
                _patronCells.TryAdd(patron, cell);
                // The handler captures the loop's patron; OpenConnectionUI updates _selectedPatron
                // first, so the highlight pass then marks the clicked cell.
                button.onClick.AddListener(() =>
                {
                    OpenConnectionUI(patron);
                    foreach (var (patron, cell) in _patronCells)
                    {
                        cell.Select(patron == _selectedPatron);
                    }
                });
            }
            _patronCell.gameObject.SetActive(false);
            SetupButtons();
        }

        /// <summary>
        /// Changes the selection and highlight without opening the connection UI.
        /// </summary>
        public void ChangeSelectedPatron(Patron newPatron)
        {
            _selectedPatron = newPatron;
            foreach (var (patron, cell) in _patronCells)
            {
                cell.Select(patron == _selectedPatron);
            }
        }

        public void OpenFactoryDevelopment()
        {
            UISoundPlayer.Instance?.PlayPageSE(true);
            // Preparation opens fire-and-forget, bound to this object's lifetime; afterwards the
            // connection UI is closed if it is open or still transitioning.
            _prepareGameUIManager.OpenUI(this.GetCancellationTokenOnDestroy()).Forget();
            ConnectionUICloseIfOpen();
        }

        /// <summary>
        /// Parameterless overload used as a button listener; reopens whichever patron is currently
        /// selected.
        /// </summary>
        private void OpenConnectionUI()
        {
            OpenConnectionUI(_selectedPatron);
        }

        private void OpenConnectionUI(Patron selectedPatron)
        {
            _selectedPatron = selectedPatron;
            _connectionUIController.OpenUI(selectedPatron);
        }

        /// <summary>
        /// The connection UI is opened for the patron first, and the result of the special-mission
        /// request is returned.
        /// </summary>
        public bool TryOpenSpecialMission(Patron selectedPatron)
        {
            OpenConnectionUI(selectedPatron);
            return _connectionUIController.TryOpenSpecialMission(selectedPatron);
        }

        private void ConnectionUICloseIfOpen()
        {
            if (_connectionUIController.IsOpenOrTransitioning)
            {
                _connectionUIController.CloseUI();
            }
        }

        private void SetupButtons()
        {
            _buttonFactoryPrep.onClick.AddListener(OpenFactoryDevelopment);
            _buttonConnection.onClick.AddListener(OpenConnectionUI);
        }
    }
}
