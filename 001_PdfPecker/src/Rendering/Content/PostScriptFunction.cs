/*
 * Compiles a PostScript calculator program once into the flat `_code` instruction list, then runs
 * that list on a stack-allocated stack of doubles at every evaluation. `Create` starts
 * `CompileBlock`, which adds pushes and operators and passes each nested brace to
 * `CompileConditional`. That method writes a `JumpIfFalse` placeholder, compiles the body or
 * bodies, and patches the jump targets once the end indices are known. `Eval` seeds the stack with
 * clipped inputs, `Execute` steps a program counter under step and depth limits, and the top
 * `Outputs` values are read back. `_code` is filled only during `Create` and only read afterwards.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Content;

/// <summary>PostScript-calculator function (PDF 32000-1 §7.10.5): tokenized at construction into
/// a flat instruction list with operator dispatch resolved. The source is a restricted program
/// over numbers on a fixed-depth stack with structured (if/ifelse) and stack-shuffling operators;
/// structured blocks compile to absolute jump/conditional-jump instructions. Values run as
/// doubles with PostScript integer coercion for the integer operators, and "not" treats 0 and 1
/// as booleans and anything else bitwise. Malformed programs leave a best-effort result
/// rather than failing the page.</summary>
internal sealed class PostScriptFunction : PdfFunction
{
    /// <summary>
    /// Member order matters: after the switch in `Execute` handles `Push` through `Roll`, every op
    /// up to `Not` is treated as unary and every op after it as binary.
    /// </summary>
    private enum Op : byte
    {
        Push, True, False, Jump, JumpIfFalse, Copy, Dup, Exch, Index, Pop, Roll, Abs, Ceiling,
        Cos, Cvi, Cvr, Floor, Ln, Log, Neg, Round, Sin, Sqrt, Truncate, Not, Add, Sub, Mul,
        Div, Idiv, Mod, Exp, Atan, And, Or, Xor, Bitshift, Eq, Ne, Gt, Ge, Lt, Le
    }

    /// <summary>
    /// `Operand` holds the constant for `Push` and the absolute instruction index for `Jump` and
    /// `JumpIfFalse`; other ops ignore it.
    /// </summary>
    private readonly record struct Instruction(Op Op, double Operand = 0.0)
    {
        public int Target => (int)Operand;
    }

    /// <summary>
    /// `Execute` stops once depth reaches 124 (`StackSize` minus `StackHeadroom`), so a single push
    /// or dup always has room. `MaxOperatorLength` fits the longest operator names, such as
    /// `bitshift` and `truncate`.
    /// </summary>
    private const int StackSize = 128, StackHeadroom = 4, MaxSteps = 100_000, MaxBlockDepth = 50, MaxOperatorLength = 8;
    private readonly List<Instruction> _code = [];

    public static PostScriptFunction? Create(PdfFile file, PdfStream stream)
    {
        // The program must open with a brace. The outer block ends at its matching close brace or
        // at end of input, and anything after that brace is ignored.
        var lexer = new PdfLexer(file.DecodeStream(stream));
        if (lexer.Next() != TokenKind.BraceOpen) return null;
        var function = new PostScriptFunction();

        // Any `FormatException` during compilation turns the whole function into null.
        try { CompileBlock(lexer, function._code, 0); }
        catch (FormatException) { return null; }
        return function;
    }

    private static void CompileBlock(PdfLexer lexer, List<Instruction> code, int depth)
    {
        // Nesting beyond 50 braces is rejected, which bounds the recursion on hostile input.
        if (depth > MaxBlockDepth) throw new FormatException();
        while (true)
        {
            switch (lexer.Next())
            {
                case TokenKind.Eof:
                case TokenKind.BraceClose:
                    return;
                case TokenKind.Integer:
                case TokenKind.Real:
                    code.Add(new Instruction(Op.Push, lexer.Number));
                    break;
                case TokenKind.BraceOpen:
                    CompileConditional(lexer, code, depth);
                    break;
                // A bare `if` or `ifelse` with no preceding procedure lands here and fails in
                // `ParseOperator`, because `Op` has no such member.
                case TokenKind.Keyword:
                    code.Add(new Instruction(ParseOperator(lexer), 0));
                    break;
                default:
                    throw new FormatException();
            }
        }
    }

    /// <summary>The operator a keyword names, spelt in lower case as PostScript spells it. Push and
    /// the jumps are the compiler's own and have no keyword; any other word makes the program
    /// unusable.</summary>
    private static Op ParseOperator(PdfLexer lexer)
    {
        // Checked before `KeywordString`, so overlong words are rejected without building a
        // string.
        if (lexer.TokLen > MaxOperatorLength) throw new FormatException();
        var name = lexer.KeywordString();
        // `Enum.TryParse` ignores case and also accepts numeric text, so the lower-case and
        // leading-letter checks keep only exact operator spellings.
        if (name is "push" or "jump" or "jumpiffalse" || name.Length == 0 || name != name.ToLowerInvariant()
            || !char.IsAsciiLetterLower(name[0]) || !Enum.TryParse<Op>(name, ignoreCase: true, out var op))
            throw new FormatException();
        return op;
    }

    private static void CompileConditional(PdfLexer lexer, List<Instruction> code, int depth)
    {
        // Example: for `{ 1 } if` on empty code, `JumpIfFalse` is at 0 and `Push 1` at 1, and the
        // jump is then patched to target 2, just past the body.
        var falseJump = code.Count;
        code.Add(new Instruction(Op.JumpIfFalse));
        CompileBlock(lexer, code, depth + 1);
        var next = lexer.Next();
        if (next == TokenKind.BraceOpen)
        {
            var endJump = code.Count;
            code.Add(new Instruction(Op.Jump));
            // With an else branch, the false jump skips the unconditional `Jump` that ends the
            // true branch.
            code[falseJump] = new Instruction(Op.JumpIfFalse, code.Count);
            CompileBlock(lexer, code, depth + 1);
            code[endJump] = new Instruction(Op.Jump, code.Count);
            // The `ifelse` keyword is consumed here and emits no instruction of its own.
            if (lexer.Next() != TokenKind.Keyword || !lexer.KeywordIs("ifelse")) throw new FormatException();
        }
        else
        {
            if (next != TokenKind.Keyword || !lexer.KeywordIs("if")) throw new FormatException();
            code[falseJump] = new Instruction(Op.JumpIfFalse, code.Count);
        }
    }

    public override void Eval(ReadOnlySpan<double> input, Span<double> output)
    {
        Span<double> stack = stackalloc double[StackSize];
        var depth = 0;
        for (var i = 0; i < Inputs && depth < stack.Length; i++)
            stack[depth++] = ClipInput(i < input.Length ? input[i] : 0.0, i);

        depth = Execute(stack, depth);

        var count = Math.Min(Outputs, output.Length);
        for (var i = 0; i < count; i++)
        {
            // Outputs are the top `count` stack entries, lowest first. With 3 outputs and depth 2,
            // indices -1, 0 and 1 give 0, `stack[0]` and `stack[1]`.
            var index = depth - count + i;
            var value = index >= 0 ? stack[index] : 0.0;
            output[i] = double.IsFinite(value) ? value : 0.0;
        }
        ClipOutput(output[..count]);
    }

    private int Execute(Span<double> stack, int depth)
    {
        // Gives direct access to the list's storage; the list is not changed while it runs.
        var code = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_code);
        var steps = 0;
        for (var pc = 0; pc < code.Length; pc++)
        {
            // Reaching either limit ends the run, and whatever is on the stack becomes the result.
            if (++steps > MaxSteps || depth >= stack.Length - StackHeadroom) break;
            var (op, operand) = code[pc];
            switch (op)
            {
                case Op.Push:
                    stack[depth++] = operand;
                    continue;
                case Op.True:
                    stack[depth++] = 1;
                    continue;
                case Op.False:
                    stack[depth++] = 0;
                    continue;
                case Op.Jump:
                    // Minus one because the loop's `pc++` then lands exactly on the target.
                    pc = code[pc].Target - 1;
                    continue;
                case Op.JumpIfFalse:
                {
                    // On stack underflow the program stops and the current stack is used as the
                    // result.
                    if (depth < 1) return depth;
                    var condition = stack[--depth];
                    // Any nonzero value counts as true.
                    if (condition == 0) pc = code[pc].Target - 1;
                    continue;
                }
                case Op.Dup:
                    if (depth < 1) return depth;
                    stack[depth] = stack[depth - 1];
                    depth++;
                    continue;
                case Op.Pop:
                    if (depth > 0) depth--;
                    continue;
                case Op.Exch:
                {
                    if (depth < 2) return depth;
                    ref var top = ref stack[depth - 1];
                    ref var beneath = ref stack[depth - 2];
                    (top, beneath) = (beneath, top);
                    continue;
                }
                case Op.Copy:
                    if (!Copy(stack, ref depth)) return depth;
                    continue;
                case Op.Index:
                    if (!Index(stack, depth)) return depth;
                    continue;
                case Op.Roll:
                    if (depth < 2) return depth;
                    Roll(stack, ref depth);
                    continue;
            }

            if (op <= Op.Not)
            {
                if (depth < 1) return depth;
                stack[depth - 1] = Unary(op, stack[depth - 1]);
            }
            else
            {
                if (depth < 2) return depth;
                var b = stack[--depth];
                stack[depth - 1] = Binary(op, stack[depth - 1], b);
            }
        }
        return depth;
    }

    private static bool Copy(Span<double> stack, ref int depth)
    {
        if (depth < 1) return false;
        // The count is truncated and popped. For example, `a b c 2` becomes `a b c b c`, and a
        // count of 0 copies nothing.
        var n = (int)stack[--depth];
        if (n < 0 || n > depth || depth + n >= stack.Length) return false;
        stack.Slice(depth - n, n).CopyTo(stack.Slice(depth, n));
        depth += n;
        return true;
    }

    private static bool Index(Span<double> stack, int depth)
    {
        if (depth < 1) return false;
        // The top value is replaced in place. For example, `a b c 1` becomes `a b c b`, because
        // index 0 names the element just below the count.
        var n = (int)stack[depth - 1];
        if (n < 0 || n >= depth - 1) return false;
        stack[depth - 1] = stack[depth - 2 - n];
        return true;
    }

    private static void Roll(Span<double> stack, ref int depth)
    {
        // Both operands are popped even when `n` is out of range, and then nothing moves.
        var j = (int)stack[--depth];
        var n = (int)stack[--depth];
        if (n <= 0 || n > depth) return;
        // A negative `j` is brought into 0..n-1 and the items are rolled up by three reversals.
        // For example, `a b c` with n=3 and j=1 becomes `c b a`, then `c` and `a b`, giving `c a
        // b`.
        j = ((j % n) + n) % n;
        if (j == 0) return;
        var items = stack.Slice(depth - n, n);
        items.Reverse();
        items[..j].Reverse();
        items[j..].Reverse();
    }

    /// <summary>
    /// Trigonometry works in degrees. `Round` rounds halves upward, so -2.5 becomes -2.
    /// </summary>
    private static double Unary(Op op, double a) => op switch
    {
        Op.Abs => Math.Abs(a),
        Op.Ceiling => Math.Ceiling(a),
        Op.Cos => Math.Cos(a * Math.PI / 180),
        Op.Cvi => Math.Truncate(a),
        Op.Cvr => a,
        Op.Floor => Math.Floor(a),
        Op.Ln => Math.Log(a),
        Op.Log => Math.Log10(a),
        Op.Neg => -a,
        Op.Round => Math.Floor(a + 0.5),
        Op.Sin => Math.Sin(a * Math.PI / 180),
        Op.Sqrt => Math.Sqrt(a),
        Op.Truncate => Math.Truncate(a),
        Op.Not => a == 0 ? 1 : a == 1 ? 0 : ~(long)a,
        _ => a
    };

    /// <summary>
    /// Division by zero yields 0. `Idiv`, `Mod` and the bitwise ops truncate to long first, and
    /// `Mod` takes the sign of the dividend. `Atan` returns degrees in [0, 360), so `1 0 atan`
    /// gives 90. Shifts are capped at 63, and comparisons push 1 or 0, the same values as `true`
    /// and `false`.
    /// </summary>
    private static double Binary(Op op, double x, double y) => op switch
    {
        Op.Add => x + y,
        Op.Sub => x - y,
        Op.Mul => x * y,
        Op.Div => y == 0 ? 0 : x / y,
        Op.Idiv => (long)y == 0 ? 0 : (long)x / (long)y,
        Op.Mod => (long)y == 0 ? 0 : (long)x % (long)y,
        Op.Exp => Math.Pow(x, y),
        Op.Atan => (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360,
        Op.And => (long)x & (long)y,
        Op.Or => (long)x | (long)y,
        Op.Xor => (long)x ^ (long)y,
        Op.Bitshift => y >= 0 ? (long)x << (int)Math.Min(63, y) : (long)x >> (int)Math.Min(63, -y),
        Op.Eq => x == y ? 1 : 0,
        Op.Ne => x != y ? 1 : 0,
        Op.Gt => x > y ? 1 : 0,
        Op.Ge => x >= y ? 1 : 0,
        Op.Lt => x < y ? 1 : 0,
        Op.Le => x <= y ? 1 : 0,
        _ => x
    };
}
