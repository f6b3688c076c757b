/*
 * Turns an exception and an optional caller message into dialog text and shows it through the
 * dialog service. BuildErrorMessage picks a formatter by exception type, and an AggregateException
 * is unwrapped to its first inner exception and formatted again. Every format ends with the user
 * agent string given at construction.
 */
using System;
using System.Text;
using Velretra.Base.Exceptions;
using Velretra.UI.Common;
using System.Net.Http;

namespace Velretra.Error.UI
{
    public class ErrorDisplayer
    {
        private readonly IDialogService _dialogService;
        private readonly string _userAgent;

        public ErrorDisplayer(IDialogService dialogService, string userAgent)
        {
            _dialogService = dialogService;
            _userAgent = userAgent;
        }

        public void DisplayError(Exception ex)
        {
            DisplayError(ex, null);
        }

        public void DisplayError(Exception ex, string message)
        {
            var errorMessage = BuildErrorMessage(ex, message);
            _dialogService.ShowErrorDialog(errorMessage);
        }

        private string BuildErrorMessage(Exception ex, string message)
        {
            var errorMessage = "";
            // Type tests run top to bottom and the first match wins, so an exception matching
            // several branches gets the earliest one.
            if (ex is FailHttpStatusException)
            {
                errorMessage = BuildFailHttpStatusExceptionErrorMessage((FailHttpStatusException)ex, message);
            }
            else if (ex is HttpRequestException)
            {
                errorMessage = BuildHttpRequestExceptionErrorMessage((HttpRequestException)ex, message);
            }
            else if (ex is RequiredFileNotFoundException)
            {
                errorMessage = BuildRequiredFileNotFoundExceptionErrorMessage((RequiredFileNotFoundException)ex, message);
            }
            else if (ex is AggregateException)
            {
                errorMessage = BuildAggregateExceptionErrorMessage((AggregateException)ex, message);
            }
            else
            {
                errorMessage = BuildExceptionErrorMessage(ex, message);
            }

            return errorMessage;
        }

        private string BuildExceptionErrorMessage(Exception ex, string message)
        {
            // A caller message goes first, followed by a blank line, and the full ex.ToString()
            // with stack trace is appended only when there is no message. Example: message null,
            // ex.Message "x", no inner exception gives "Error: x", then "Version: " plus the
            // agent, then a blank line and the full exception text.
            return (String.IsNullOrEmpty(message) ? "" : message + "\r\n\r\n")
                + "Error: " + ex.Message + (ex.InnerException != null ? "\r\nInnerError: " + ex.InnerException.Message : "") + "\r\nVersion: " + _userAgent + (!String.IsNullOrEmpty(message) ? "" : "\r\n\r\n" + ex.ToString());
        }

        private string BuildAggregateExceptionErrorMessage(AggregateException aex, string message)
        {
            // An aggregate with no inner exceptions has nothing to unwrap and gets the generic
            // format.
            if (aex.InnerExceptions.Count == 0)
                return BuildExceptionErrorMessage(aex, message);

            // Only the first inner exception is shown and the rest are dropped; nested aggregates
            // keep unwrapping through BuildErrorMessage.
            return BuildErrorMessage(aex.InnerExceptions[0], message);
        }

        private string BuildFailHttpStatusExceptionErrorMessage(FailHttpStatusException ex, string message)
        {
            var builder = new StringBuilder();

            if (!String.IsNullOrEmpty(message))
            {
                builder.AppendLine(message);
                // Appending an empty line leaves a blank line between the caller message and the
                // details.
                builder.AppendLine("");
            }

            // Shows the numeric status and reason phrase, e.g. status 503 with reason "Service
            // Unavailable" gives "503 Service Unavailable".
            builder.AppendLine(((int)ex.StatusCode) + " " + ex.ReasonPhrase);

            if (!String.IsNullOrEmpty(ex.Content))
            {
                builder.AppendLine(ex.Content);
            }

            builder.AppendLine("");
            builder.AppendLine(_userAgent);

            return builder.ToString();
        }

        private string BuildHttpRequestExceptionErrorMessage(HttpRequestException ex, string message)
        {
            var builder = new StringBuilder();

            if (!String.IsNullOrEmpty(message))
            {
                builder.AppendLine(message);
                builder.AppendLine("");
            }

            builder.AppendLine(ex.Message);
            if (ex.InnerException != null)
            {
                // Added on its own line because the inner exception can hold the underlying cause
                // of the request failure.
                builder.AppendLine(ex.InnerException.Message);
            }

            builder.AppendLine("");
            builder.AppendLine(_userAgent);

            return builder.ToString();
        }

        private string BuildRequiredFileNotFoundExceptionErrorMessage(RequiredFileNotFoundException ex, string message)
        {
            return (String.IsNullOrEmpty(message) ? "" : message + "\r\n\r\n")
                + String.Format("File not found : {0}\r\n", System.IO.Path.GetFileName(ex.FilePath))
                + Multilingual.Search(Multilingual.Key.ErrorRequiredFileNotFound) + "\r\n\r\n"
                + _userAgent;
        }
    }
}
