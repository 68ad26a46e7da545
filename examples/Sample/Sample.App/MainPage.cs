/*
 * Gives the host tests a page with Greeting, Counter and OnLoaded.
 */
using System;

namespace Sample.App
{
	public class MainPage
	{
		public string Greeting { get; set; } = "Hello";

		public int Counter;

		public void OnLoaded(object sender, EventArgs e)
		{
		}
	}
}
