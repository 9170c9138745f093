/*
 * Holds a sorting order for each direction key in two index-aligned serialized lists; Set updates
 * a known key in place and otherwise appends to both lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation
{
    public sealed class RigPaintPartSorting : MonoBehaviour
    {
        [SerializeField] private List<string> directions = new List<string>();
        [SerializeField] private List<int> sortingOrders = new List<int>();

        public void Set(string direction, int sortingOrder)
        {
            int i = directions.IndexOf(direction);
            if (i >= 0)
            {
                sortingOrders[i] = sortingOrder;
            }
            else
            {
                directions.Add(direction);
                sortingOrders.Add(sortingOrder);
            }
        }

        public bool TryGet(string direction, out int sortingOrder)
        {
            int i = directions.IndexOf(direction);
            // An unknown direction gives false with order 0, so a caller can only tell a stored 0
            // from a missing key by the return value.
            sortingOrder = i >= 0 ? sortingOrders[i] : 0;
            return i >= 0;
        }
    }
}
