/*
 * Adds to the Xamarin.Forms WebView a bindable string Uri property and a print request event.
 * Shared code calls printPdf, and any handler subscribed to onPrintPdf does the work.
 */
using System;
using Xamarin.Forms;

namespace TorneLio
{
    public class CustomWebView : WebView
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(CustomWebView),
            defaultValue: default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public delegate void onPrintPdfDelegate();
        public event onPrintPdfDelegate onPrintPdf;
        public void printPdf()
        {
            // With no subscriber, the call does nothing.
            onPrintPdf?.Invoke();
        }
    }

}
