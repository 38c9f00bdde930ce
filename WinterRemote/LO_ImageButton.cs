/*
 * Shows a tappable image that, when clicked, sends the UDP message of the cue stored at one fixed
 * page and slot of Buttons.cueButtons. The constructor parses and range-checks that page and slot.
 * Update later supplies the picture once the named image is present in Utils.Images. Pressing
 * shrinks the button to 90% and releasing restores it.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WinterRemote
{
    class LO_ImageButton : LayoutObject
    {
		private ImageDef _id;
		private int _page;
		private int _offset;
		private string _imgRef;
		private ImageButton _ib;
		public LO_ImageButton(string prms, double r)
		{
			List<string> args = Utils.DivideCommand(prms, ",", false);
			// The parameters must be exactly three fields, with the last two integers; for example
			// "logo,1,4" gives page 1, slot 4. Any other count sends an echo message and marks the
			// object unhealthy.
			if (args.Count == 3 && int.TryParse(args[1], out _page) && int.TryParse(args[2], out _offset))
			{
				if (_page >= 0 && _page < Buttons.Pages && _offset >= 0 && _offset <= Buttons.Count - 1)
				{
					_imgRef = args[0];
					_ib = new ImageButton { Aspect = Aspect.AspectFill, BorderWidth = 100 };
					LayoutView = _ib;
					_ib.Clicked += HandleImageButton;
					_ib.Pressed += HandlePress;
					_ib.Released += HandleRelease;
					isHealthy = true;
                }
                else
                {
					isHealthy = false;
				}
			}
			else
			{
				UDP.SendUdp("@wm_echo: LO constructor unhealthy: " + args.Count.ToString(), UDP.wmEP.Address, UDP.wmEP.Port);
				isHealthy = false;
			}
		}

		void HandleImageButton(object sender, EventArgs ags)
		{
			// A click on an empty slot sends nothing.
			if (Buttons.cueButtons[_page, _offset] != null)
				UDP.SendUdp(Buttons.cueButtons[_page, _offset].GetUDP, UDP.wmEP.Address, UDP.wmEP.Port);
		}

		void HandlePress(object sender, EventArgs ags)
		{
			_ib.Scale = 0.9;
		}
		void HandleRelease(object sender, EventArgs ags)
		{
			_ib.Scale = 1;
		}


		public override bool Update(bool timeOnly)
        {
            // The image is loaded at most once: after Source is set the lookup is skipped, and
            // until the name appears in Utils.Images each call retries.
            if(_ib.Source == null && Utils.Images.TryGetValue(_imgRef, out _id))
			{				
				// The factory hands back a fresh stream over the stored bytes each time it is
				// called, as a load reads its stream to the end and closes it.
				_ib.Source = ImageSource.FromStream(() => { return new MemoryStream(_id.MemStream.ToArray()); });
			}
			return false;
        }
    }
}
