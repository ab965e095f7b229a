using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Calrivan.Client.Localization.Contracts;

namespace Calrivan.Client.Localization.Core;

/// <summary>
/// The plural rules in a gettext catalogue's Plural-Forms header: how many
/// forms the language has and which one a number selects. Parsed by a small
/// hand-rolled evaluator over the standard expression grammar (ternary, ||,
/// &&, comparison, %, n) rather than dynamic evaluation, so an unexpected
/// expression fails the catalogue load instead of arbitrary behavior. The
/// fallback (no header) is the English rule, keeping header-less
/// catalogues' plural calls working.
/// </summary>
public sealed class PluralRules : IPluralRules
{
	// Regular expressions over translation headers cannot be allowed to backtrack without bound,
	// so a corrupt catalogue cannot stall translation loading.
	private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

	/// <summary>The number of forms the language distinguishes (nplurals).</summary>
	public int FormCount { get; }

	/// <summary>
	/// May return an out-of-range index; FormIndex clamps it.
	/// </summary>
	private readonly Func<long, long> _evaluate;

	/// <summary>The source Plural-Forms header this was parsed from ("" for the English rule).</summary>
	public string Header { get; }

	public PluralRules(string header = "")
	{
		Header = header;
		// English rule: 1 selects form 0, and every other value (0, 2 or -1) selects form 1.
		if (string.IsNullOrWhiteSpace(header))
		{
			FormCount = 2;
			_evaluate = English();
			return;
		}
		// nplurals must be followed by ';', as in "nplurals=2; plural=(n != 1);".
		var forms = Regex.Match(header, @"(?:^|;)\s*nplurals\s*=\s*(\d+)\s*;", RegexOptions.CultureInvariant, MatchTimeout);
		// The lazy capture runs to the end of the string, so plural must be the last field.
		// "nplurals=2; plural=(n != 1);;" captures "(n != 1);".
		var plural = Regex.Match(header, @"(?:^|;)\s*plural\s*=\s*(.+?)\s*;?\s*$", RegexOptions.CultureInvariant, MatchTimeout);
		// NumberStyles.None rejects signs and spaces; the form count must be 1..256.
		if (!forms.Success || !plural.Success
			|| !int.TryParse(forms.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
			|| count < 1 || count > 256)
			throw new FormatException("Invalid Plural-Forms header.");
		FormCount = count;
		// TrimEnd strips leftover semicolons such as the trailing ';' in "(n != 1);".
		_evaluate = new Parser(plural.Groups[1].Value.TrimEnd(';').Trim()).Parse();
	}

	/// <summary>The form a number selects; 0 when the rule yields an out-of-range index or fails.</summary>
	/// <param name="n">The number.</param>
	public int FormIndex(long n)
	{
		try
		{
			var index = _evaluate(n);
			// An index outside 0..FormCount-1 maps to 0. With nplurals=2 and plural=n, n = 5
			// selects form 0.
			return index >= 0 && index < FormCount ? (int)index : 0;
		}
		catch (ArithmeticException)
		{
			// Catches division or remainder by zero and overflow from the checked operations, for
			// example "-n" with n = long.MinValue.
			return 0; // As gettext: degrade to the first form on evaluation errors.
		}
	}

	// Recursive-descent parser for the plural expression of a Plural-Forms header.
	private sealed class Parser
	{
		private readonly string _source;

		private int _position;

		public Parser(string source)
		{
			// Together with the Depth limit, this bounds the parser's recursion and work.
			if (source.Length > 4096)
				throw new FormatException("Plural expression too long.");
			_source = source;
		}

		public int Depth { get; private set; }

		public Func<long, long> Parse()
		{
			var expression = Conditional();
			Space();
			// Trailing text after a complete expression, such as "n != 1 x", is rejected.
			if (_position != _source.Length)
				throw new FormatException("Unexpected plural expression token.");
			return expression;
		}

		private void Space()
		{
			while (_position < _source.Length && char.IsWhiteSpace(_source[_position]))
				_position++;
		}

		private bool Take(string token)
		{
			Space();
			// Take matches prefixes, so longer tokens must be tried first. "<=" is tested before
			// "<"; otherwise "<=" would parse as "<" followed by a stray "=".
			if (!_source.AsSpan(_position).StartsWith(token, StringComparison.Ordinal))
				return false;
			_position += token.Length;
			return true;
		}

		private void Require(string token)
		{
			if (!Take(token))
				throw new FormatException("Expected " + token);
		}

		private Func<long, long> Conditional()
		{
			// Depth counts the open Conditional and Unary frames. Over 64, a header fails with
			// FormatException instead of exhausting the stack.
			if (++Depth > 64)
				throw new FormatException("Plural expression too deeply nested.");
			var condition = Or();
			if (Take("?"))
			{
				var yes = Conditional();
				Require(":");
				var no = Conditional();
				Depth--;
				// Only the chosen branch runs, so "n == 0 ? 0 : 5 / n" never divides by zero.
				return n => condition(n) != 0 ? yes(n) : no(n);
			}
			Depth--;
			return condition;
		}

		private Func<long, long> Or()
		{
			var left = And();
			while (Take("||"))
			{
				var right = And();
				// left is reassigned after this, so the lambda must capture a copy; capturing left
				// itself would make it call itself endlessly.
				var prior = left;
				// C semantics: both operators short-circuit, and the result is normalized to 0 or
				// 1.
				left = n => prior(n) != 0 || right(n) != 0 ? 1 : 0;
			}
			return left;
		}

		private Func<long, long> And()
		{
			var left = Equality();
			while (Take("&&"))
			{
				var right = Equality();
				var prior = left;
				left = n => prior(n) != 0 && right(n) != 0 ? 1 : 0;
			}
			return left;
		}

		private Func<long, long> Equality()
		{
			var left = Compare();
			while (true)
			{
				var op = Take("==") ? "==" : Take("!=") ? "!=" : null;
				if (op == null)
					return left;
				var prior = left;
				var right = Compare();
				left = n => (op == "==" ? prior(n) == right(n) : prior(n) != right(n)) ? 1 : 0;
			}
		}

		private Func<long, long> Compare()
		{
			var left = Add();
			while (true)
			{
				var op = Take("<=") ? "<=" : Take(">=") ? ">=" : Take("<") ? "<" : Take(">") ? ">" : null;
				if (op == null)
					return left;
				var prior = left;
				var right = Add();
				left = n =>
				{
					var operands = (prior(n), right(n));
					return (op switch
					{
						"<=" => operands.Item1 <= operands.Item2,
						">=" => operands.Item1 >= operands.Item2,
						"<" => operands.Item1 < operands.Item2,
						_ => operands.Item1 > operands.Item2
					}) ? 1 : 0;
				};
			}
		}

		private Func<long, long> Add()
		{
			var left = Multiply();
			while (true)
			{
				var op = Take("+") ? "+" : Take("-") ? "-" : null;
				if (op == null)
					return left;
				var prior = left;
				var right = Multiply();
				// checked turns overflow into OverflowException, which FormIndex maps to form 0.
				left = n => op == "+" ? checked(prior(n) + right(n)) : checked(prior(n) - right(n));
			}
		}

		private Func<long, long> Multiply()
		{
			var left = Unary();
			while (true)
			{
				var op = Take("*") ? "*" : Take("/") ? "/" : Take("%") ? "%" : null;
				if (op == null)
					return left;
				var prior = left;
				var right = Unary();
				left = n => op switch
				{
					"*" => checked(prior(n) * right(n)),
					"/" => prior(n) / right(n),
					_ => prior(n) % right(n)
				};
			}
		}

		private Func<long, long> Unary()
		{
			if (++Depth > 64)
				throw new FormatException("Plural expression too deeply nested.");
			Func<long, long> value;
			if (Take("!"))
			{
				var operand = Unary();
				value = n => operand(n) == 0 ? 1 : 0;
			}
			else if (Take("-"))
			{
				var operand = Unary();
				// checked, because negating long.MinValue overflows.
				value = n => checked(0 - operand(n));
			}
			else if (Take("+"))
			{
				value = Unary();
			}
			else if (Take("("))
			{
				value = Conditional();
				Require(")");
			}
			else if (Take("n"))
			{
				value = n => n;
			}
			else
			{
				Space();
				var start = _position;
				// Only ASCII digits are accepted. An empty run or a value beyond long fails
				// TryParse and becomes a FormatException.
				while (_position < _source.Length && char.IsAsciiDigit(_source[_position]))
					_position++;
				if (!long.TryParse(_source.AsSpan(start, _position - start), NumberStyles.None,
						CultureInfo.InvariantCulture, out var number))
					throw new FormatException("Expected plural count, number or operator.");
				value = _ => number;
			}
			Depth--;
			return value;
		}
	}

	private static Func<long, long> English() => n => n == 1 ? 0 : 1;
}
