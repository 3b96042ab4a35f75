/*
 * Base class giving each office UI controller the contactable-patron list taken from Patrons.
 */
using System.Collections.Generic;
using UnityEngine;
using BaseSystem;

namespace UI.OfficeUI
{
    public abstract class OfficeUIBaseController : MonoBehaviour
    {
        protected readonly List<Patron> canContactPatrons = Patrons.CAN_CONTACT_PATRONS;
    }
}
