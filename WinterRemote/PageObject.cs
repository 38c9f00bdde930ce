/*
 * Builds one screen of the remote as a Grid, in one of two ways. The layout constructor checks the
 * object count against a named layout and creates each child through LayoutObject.CreateInstance,
 * sized as a share of the larger display dimension. It then places the children's views, and any
 * failed step leaves isHealthy false. The button-page constructor writes the grid shape into the
 * static Buttons state and allocates cueButtons. It then lays out an x-by-y grid whose last cell
 * cycles pages, and PlaceButtons redraws the labels from cueButtons and CurrentPage.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WinterRemote
{
	class PageObject
    {
		public List<LayoutObject> ChildObjects;
        public readonly bool isHealthy;
		
		Button[] displayButtons;
		public readonly Grid viewObject;
		public readonly string Title;
		public readonly bool isButtonPage;
		/// <summary>
		/// It starts with one entry, so index % sizes.Length stays valid when SetGridSizes rejects
		/// the layout and returns before replacing it.
		/// </summary>
		double[] sizes = { 1 };
		public PageObject(string title, string layout, List<string> layoutobjects)
		{
			Title = title;
			isButtonPage = false;
			isHealthy = SetGridSizes(layout, layoutobjects.Count);
			ChildObjects = new List<LayoutObject>();
			List<string> args;
			// Taking the larger side makes sizes independent of orientation; on a 1080 by 2340
			// display a "room" page gives the first child 2340 and the other four 1170.
			double dp = Math.Max(DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height);
			int index = 0;
			foreach(string o in layoutobjects)
			{
				// An entry must split into exactly a type and its parameters; a bad entry marks
				// the page unhealthy, but index still advances so later entries keep their size
				// slot.
				args = Utils.DivideCommand(o, ",",true);
				if(args.Count == 2)
				{
					LayoutObject lo = LayoutObject.CreateInstance(args[0], args[1], dp*sizes[index%sizes.Length]);
					ChildObjects.Add(lo);
					isHealthy = (isHealthy && lo.isHealthy);
				}
				else
                {
					isHealthy = false;
                }
				index++;
			}
			// The grid is always created, so viewObject is non-null even for an unhealthy page; it
			// is filled only when everything before succeeded.
			viewObject = new Grid();
			if (isHealthy)
			{
				// BuildGrid repeats the count check against ChildObjects, which holds only the
				// entries that split into two parts.
				isHealthy = isHealthy && BuildGrid(layout.ToLower());
			}
		}
		private bool SetGridSizes(string layout, int count)
        {
			switch(layout.ToLower())
            {
				// "test" takes no layout objects; BuildGrid shows a fixed label instead.
				case "test":
					if (count != 0)
						return false;
					sizes = new double[] { 1.2 };
					break;
				case "single":
					if (count != 1)
						return false;
					sizes = new double[] { 1 };
					break;
				case "double":
					if (count != 2)
						return false;
					sizes = new double[] { 1, 1 };
					break;
				case "triple":
					if (count != 3)
						return false;
					sizes = new double[] { 0.66, 0.66, 0.66 };
					break;
				case "room":
					if (count != 5)
						return false;
					// In "room" the first child is full size and the four others half size,
					// matching the wide cell BuildGrid gives it.
					sizes = new double[] { 1, 0.5,0.5,0.5,0.5 };
					break;
				default:
					return false;
            }
			return true;
        }
		private bool BuildGrid(string layout)
        {
			viewObject.BackgroundColor = Color.Black;
			switch (layout.ToLower())
            {
				case "test":
					if (ChildObjects.Count != 0)
						return false;
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center, Text="This is a test page"});
					break;
				case "single":
					if (ChildObjects.Count != 1)
						return false;
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.Children.Add(ChildObjects[0].LayoutView,0, 0);
					break;
				case "double":
					if (ChildObjects.Count != 2)
						return false;
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.Children.Add(ChildObjects[0].LayoutView, 0, 0);
					viewObject.Children.Add(ChildObjects[1].LayoutView, 1, 0);
					break;
				case "triple":
					if (ChildObjects.Count != 3)
						return false;
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.Children.Add(ChildObjects[0].LayoutView, 0, 0);
					viewObject.Children.Add(ChildObjects[1].LayoutView, 1, 0);
					viewObject.Children.Add(ChildObjects[2].LayoutView, 2, 0);
					break;
				case "room":
					if (ChildObjects.Count != 5)
						return false;
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					viewObject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					// Column 0 gets twice the star weight of the others, so on a 1000-wide grid
					// the columns are 500, 250 and 250.
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					viewObject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					// This overload takes left, right, top, bottom with exclusive ends, so the
					// first child spans column 0 across both rows while the other four fill the 2
					// by 2 block on the right.
					viewObject.Children.Add(ChildObjects[0].LayoutView, 0, 1,0,2);
					viewObject.Children.Add(ChildObjects[1].LayoutView, 1, 0);
					viewObject.Children.Add(ChildObjects[2].LayoutView, 2, 0);
					viewObject.Children.Add(ChildObjects[3].LayoutView, 1, 1);
					viewObject.Children.Add(ChildObjects[4].LayoutView, 2, 1);
					break;
				default:
					return false;

			}
			return true;
        }
		public PageObject(int pages, int x, int y)
        {
			viewObject = BuildButtonPage(pages, x, y);
			Title = "Cue Buttons";
			isButtonPage = true;
			isHealthy = true;
        }
		public void PlaceButtons(int start, int stop)
		{
			// Only a range with 0 <= start < stop <= Buttons.Count is redrawn; anything else
			// returns without changes.
			if (start < 0 || start >= stop || stop > Buttons.Count)
				return;
			for (int i = start; i < stop; i++)
			{
				displayButtons[i].FontSize = Buttons.UIWidth / UIScaleDivisors.ButtonFont;
				// The last slot is always the page switch, showing the current page number rather
				// than a cue.
				if (i == Buttons.Count - 1)
				{
					displayButtons[i].Text = "Page " + Buttons.CurrentPage.ToString();
					displayButtons[i].BackgroundColor = Color.White;
				}
				else if (Buttons.cueButtons[Buttons.CurrentPage, i] == null)
				{
					displayButtons[i].Text = "Un- assigned";
					displayButtons[i].BackgroundColor = Color.DarkGray;
					displayButtons[i].FontAttributes = FontAttributes.None;
				}
				else
				{
					displayButtons[i].Text = Buttons.cueButtons[Buttons.CurrentPage, i].Text;
					displayButtons[i].BackgroundColor = Buttons.cueButtons[Buttons.CurrentPage, i].Colour;
					// Rehearsal-only cues are drawn in regular weight and other cues in bold.
					if (Buttons.cueButtons[Buttons.CurrentPage, i].RehearsalOnly)
					{
						displayButtons[i].FontAttributes = FontAttributes.None;
					}
					else
					{
						displayButtons[i].FontAttributes = FontAttributes.Bold;
					}
				}
				displayButtons[i].TextColor = Color.Black;
			}
		}
		Grid BuildButtonPage(int pages, int x, int y)
		{
			// These static fields are shared with the click handlers and with LO_ImageButton's
			// range checks; building another button page replaces them and discards every stored
			// cue.
			Buttons.Pages = pages;
			Buttons.Count = x * y;
			Buttons.X = x;
			Buttons.Y = y;
			// UIWidth is the width of one column, and the font size divides it by
			// UIScaleDivisors.ButtonFont.
			Buttons.UIWidth = DeviceDisplay.MainDisplayInfo.Width / x;

			Buttons.cueButtons = new CueButton[Buttons.Pages, Buttons.Count];
			displayButtons = new Button[Buttons.Count];
			Grid g = new Grid();
			for (int i = 0; i < x; i++)
			{
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			}
			for (int j = 0; j < y; j++)
			{
				g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			}
			for (int i = 0; i < Buttons.Count; i++)
			{
				displayButtons[i] = new Button { FontSize = Buttons.UIWidth / UIScaleDivisors.ButtonFont };
				
				displayButtons[i].Clicked += HandleButtons;
				// Buttons are placed row by row: with x = 4, index 5 lands in column 1, row 1.
				g.Children.Add(displayButtons[i], i % x, i / x);
			}
			PlaceButtons(0, Buttons.Count);
			return g;
		}
		void HandleButtons(object sender, EventArgs ags)
		{
			//Handle Buttons
			int ind = Array.IndexOf(displayButtons, (sender as Button));
			if (ind >= 0) // if the button was found in the array
			{
				if (ind == Buttons.Count - 1) //page button
				{
					// The page number wraps: with 3 pages, page 2 advances to page 0.
					Buttons.CurrentPage = (Buttons.CurrentPage + 1) % Buttons.Pages; //Next Page
					PlaceButtons(0, Buttons.Count);//Update Display
				}
				else //if a cue button 
				{
					if (Buttons.cueButtons[Buttons.CurrentPage, ind] != null) //Only send if isn't null
						UDP.SendUdp(Buttons.cueButtons[Buttons.CurrentPage, ind].GetUDP, UDP.wmEP.Address, UDP.wmEP.Port);
				}
			}
		}
		
	}
}
