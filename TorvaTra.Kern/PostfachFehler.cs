/*
 * Exception that carries only a message text.
 */
using System;

namespace TorvaTra.Kern;

public sealed class PostfachFehler : Exception
{
    public PostfachFehler(string text) : base(text) { }
}
