using Welremex;
using NetworkUI.Items;
using static ModLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace NetworkUI
{
    /// <summary>
    /// Lays out a Table inside this rect: header on top, scroll viewport below it, rows stacked in
    /// ContentRect. Returns the final height, including any auto-expansion.
    /// </summary>
    public class TableMonobehaviour : MonoBehaviour
    {
        public RectTransform HeaderRect;
        public RectTransform ViewportRect;
        public RectTransform ContentRect;

        public SpawnResult Set(NetworkMenu menu, Table table)
        {
            RectTransform mine = this.GetComponent<RectTransform>();
            // Captured before any auto-expansion. It is recomputed later only when
            // AutoExpandHeight grows the element.
            float height = mine.rect.height;

            // scroll view can take up the entire width
            float availableWidth = mine.rect.width - 17 - (table.InternalMarginHorizontal * 2);
            // The header gets zero height first, so headerHeight below reads 0 when there is no
            // header. The 17 taken from availableWidth is reserved for the scrollbar. For example,
            // a width of 300 with a margin of 5 gives 300 - 17 - 10 = 273.
            CommonMethods.SetInsetAndSize(this.HeaderRect, table.InternalMarginHorizontal,
                                               0, availableWidth, 0);

            if (table.Header != null)
            {
                SpawnResult headerResult = table.Header.Spawn(menu, this.HeaderRect,
                    table.InternalMarginVertical, 0, availableWidth);

                // The final header height is the spawned height plus the vertical margin above and
                // below.
                CommonMethods.SetInsetAndSize(this.HeaderRect, table.InternalMarginHorizontal,
                                                   0, availableWidth, headerResult.Height + (table.InternalMarginVertical * 2));
            }

            float headerHeight = this.HeaderRect.rect.height;

            // viewport should always take up the entire available height
            float availableHeight = height - headerHeight - table.InternalMarginVertical;

            CommonMethods.SetInsetAndSize(this.ViewportRect, table.InternalMarginHorizontal,
                                               headerHeight, availableWidth, availableHeight);

            // Content rect can be much wider than the viewport height, since it's in a scroll view

            
            CommonMethods.SetInsetAndSize(this.ContentRect, 0, 0, availableWidth, 10);
            float rowUsedHeight = 0;

            if (table.Rows != null && table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    // A null row is skipped and adds neither height nor row margin.
                    if (table.Rows[i] == null)
                    {
                        continue;
                    }
                    
                    SpawnResult rowResult = table.Rows[i].Spawn(menu,
                        this.ContentRect, rowUsedHeight, 0, availableWidth);

                    // Mathf.Max keeps the running offset from ever moving upwards, even if a row
                    // reports a negative height.
                    rowUsedHeight = Mathf.Max(rowUsedHeight + rowResult.Height + table.MarginBetweenRows, rowUsedHeight);
                }

                // remove margin for last element, to prevent an additional scroll element
                rowUsedHeight -= table.MarginBetweenRows;
            }

            // content height is height of all it's rows combined

            this.ContentRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, rowUsedHeight);

            if (table.AutoExpandHeight && rowUsedHeight > availableHeight)
            {
                // if the content is bigger than what would fit in the viewport, resize the viewport
                // to fit the entire content.

                this.ViewportRect.sizeDelta = new Vector2(this.ViewportRect.sizeDelta.x, rowUsedHeight);
                availableHeight = rowUsedHeight;

                // resize the entire element to wrap the viewport

                height = rowUsedHeight + headerHeight + table.InternalMarginVertical;
                mine.sizeDelta = new Vector2(mine.sizeDelta.x, height);
            }

            // remove scroll behaviour if it doesn't beat the viewport height
            // unfortunately unity doesn't make it easy to modify a field after
            // layout group has built elements, prep for a lot of spaghetti code entering the chat

            if (rowUsedHeight <= availableHeight)
            {
                // Gives back the 17 pixels reserved for the scrollbar when everything fits without
                // scrolling.
                mine.sizeDelta = new Vector2(mine.sizeDelta.x - 17, mine.sizeDelta.y);
                // The ScrollRect is disabled only after two frame ends, so layout has already run
                // on the spawned elements.
                StartCoroutine(this.DelayedDisableScrollRect());
            }

            // Uses sizeDelta.y, so the result reflects auto-expansion when it happened.
            return new SpawnResult(mine.sizeDelta.y);
        }

        IEnumerator DelayedDisableScrollRect()
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            this.GetComponent<ScrollRect>().enabled = false;
        }
    }
}
