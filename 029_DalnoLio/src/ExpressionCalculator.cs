/*
 * Evaluates an arithmetic expression string with + - * / ^ and brackets and returns the result as
 * a string. CalculateExpression runs the steps in order: CreateExpr splits the text into number,
 * operator and bracket tokens, CheckExpr rejects malformed token sequences, GenBalanExpr reorders
 * the tokens into postfix order with an operator stack, and CalculatingBalan evaluates that
 * postfix list with a value stack, calling Cal for each operator. Values pass between the steps as
 * strings, and sOperator decides what counts as an operator. Errors come back as text: "Missing
 * operand" for a rejected expression and "#UNDEFINE" for a failed step.
 */
using System;
using System.Collections;
using System.Linq;

namespace DalnoLio
{
    public class ExpressionCalculator
    {
        /// <summary>
        /// The five binary operator characters. Membership is tested with IndexOf on a whole token,
        /// so a multi-character token like "-3" is not found and is treated as a number.
        /// </summary>
        string sOperator = "+-*/^";
        /// <summary>
        /// Appends tokens to the caller's objExpr; entries already there are kept and count as
        /// earlier tokens when deciding whether a sign belongs to a number.
        /// </summary>
        public void CreateExpr(string pExpr, ArrayList objExpr)
        {
            String _wExpr;
            _wExpr = pExpr.Replace(" ", "");
            // A leading operator gets a zero in front, so "-5+3" becomes "0-5+3" and the sign is
            // read as a subtraction. At least one character must remain after spaces are removed.
            if (sOperator.IndexOf(_wExpr.Substring(0,1))>= 0)
            {
                _wExpr = "0" + _wExpr;
            }
            String _wBufferNumber;
            _wBufferNumber = "";

            String _wChar;
            Int16 _wPos;
            Boolean _wFlag;
            for (_wPos= 0; _wPos<= _wExpr.Length-1; _wPos++)
            {
                _wChar = _wExpr.Substring(_wPos,1);
                switch (_wChar)
                {
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                    case "^":
                        _wFlag = false;
                        // An operator is glued to the number being built only when nothing is
                        // buffered and it starts the list or follows "(": "(-3)" gives "(", "-3",
                        // ")". After any other token, as in "3*-2", the "-" becomes its own token
                        // and CheckExpr rejects the sequence.
                        if (objExpr.Count == 0)
                        {
                            if (string.IsNullOrEmpty(_wBufferNumber.Trim()))
                            {
                                _wFlag = true;
                            }
                        } else
                        {
                            if (string.IsNullOrEmpty(_wBufferNumber.Trim()) & objExpr[objExpr.Count-1].ToString() == "(")
                            {
                                _wFlag = true;
                            }
                        }
                        
                        if (_wFlag)
                        {
                            // This also glues "*", "/" or "^" after "(", so "(*3" yields the token
                            // "*3"; CheckExpr rejects such tokens by their length.
                            _wBufferNumber = _wBufferNumber + _wChar;
                        } else
                        {
                            if (!string.IsNullOrEmpty(_wBufferNumber.Trim()))
                            {
                                objExpr.Add(_wBufferNumber);
                            }
                            objExpr.Add(_wChar);
                            _wBufferNumber = "";
                        }
                        break;
                    
                    case "(":
                    case ")":
                        // Brackets end any number in progress and are always tokens of their own.
                        if (!string.IsNullOrEmpty(_wBufferNumber.Trim()))
                        {
                            objExpr.Add(_wBufferNumber);
                        }
                        objExpr.Add(_wChar);
                        _wBufferNumber = "";
                        break;
                    default:
                        // Digits, decimal separators and any other character build one number
                        // token, so "12.5" stays whole and letters are not rejected here.
                        _wBufferNumber = _wBufferNumber + _wChar;
                        break;
                }
                
            }
            
            // The last number has no following operator or bracket to flush it.
            if (!string.IsNullOrEmpty(_wBufferNumber.Trim()))
            {
                objExpr.Add(_wBufferNumber);
            }
        }

        /// <summary>
        /// Keeps checking after the first broken rule and returns only the overall outcome. Each
        /// token is judged against the one before it, held in _wPreOpr.
        /// </summary>
        public Boolean CheckExpr(ArrayList objExpr)
        {
            Boolean _wReturn;
            _wReturn = true;

            String _wPreOpr;
            String _wCurrOpr;

            Int32 _wLeftBrackets;
            Int32 _wRightBrackets;

            _wPreOpr = "";
            _wCurrOpr = null;
            _wLeftBrackets = 0;
            _wRightBrackets = 0;

            for (Int16 _wPos = 0; _wPos<=objExpr.Count-1;_wPos ++)
            {
                _wCurrOpr = (string) objExpr[_wPos];
           
                // A token such as "*3" comes only from CreateExpr gluing an operator after "(",
                // and only + and - may act as a sign.
                if ("*/^".IndexOf(_wCurrOpr.Substring(0,1)) >=0 & _wCurrOpr.Length > 1)
                {
                    _wReturn = false;
                }

                _wLeftBrackets = _wLeftBrackets + (_wCurrOpr == "(" ? 1 : 0);
                _wRightBrackets = _wRightBrackets + (_wCurrOpr == ")" ? 1 : 0);
                // A close bracket before its opener, as in ")(", makes the running count of ")"
                // exceed that of "(" at once.
                if (_wRightBrackets > _wLeftBrackets)
                {
                    _wReturn = false;
                }
                
                if (_wPos > 0)
                {
                    switch (_wCurrOpr)
                    {
                        case "+":
                        case "-":
                            // A bare "+" or "-" right after another operator is rejected, while a
                            // signed number like "-3" counts as an operand.
                            if (sOperator.IndexOf(_wPreOpr) >= 0)
                            {
                                _wReturn = false;
                            }
                            break;
                        case "*":
                        case "/":
                        case "^":
                            if (sOperator.IndexOf(_wPreOpr) >= 0)
                            {
                                _wReturn = false;
                            }
                            // These operators need an operand on their left, so "(*" is rejected
                            // as well.
                            if (_wPreOpr == "(")
                            {
                                _wReturn = false;
                            }
                                    
                            break;
                        case "(":
                            // An open bracket may follow only an operator or another "(", so
                            // "2(3)" is rejected; implied multiplication is not supported.
                            if (sOperator.IndexOf(_wPreOpr) < 0  & _wPreOpr != "(")
                            {
                                _wReturn = false;
                            }
                            break;
                        case ")":
                            // A ")" after an operator or directly after "(" is rejected, which
                            // also rules out empty brackets "()".
                            if ((sOperator + "(").IndexOf(_wPreOpr) >=0)
                            {
                                _wReturn = false;
                            }
                            break;
                        default:
                            // A number right after ")" lacks the operator between them, as in
                            // "(2)3".
                            if (_wPreOpr == ")")
                            {
                                _wReturn = false;
                            }
                            break;
                     }
                }

                _wPreOpr = _wCurrOpr;

            }
            
            // Only the totals are compared here; the order of the brackets is checked in the loop.
            if (_wLeftBrackets != _wRightBrackets)
            {
                _wReturn = false;
            }

            // The expression may not end on an operator, as in "2+". The list must hold at least
            // one token here.
            if (sOperator.IndexOf((string) objExpr[objExpr.Count -1]) >= 0)
            {
                _wReturn = false;
            }
            return _wReturn;
        }
                
    
        /// <summary>
        /// Converts infix tokens into postfix order in objBalanExpr with an operator stack,
        /// dropping the brackets; operands go straight to the output. For "2+3*4" the output is 2 3
        /// 4 * +.
        /// </summary>
        public void GenBalanExpr(ArrayList objOrgExpr, ArrayList objBalanExpr)
        {
            Int16 _wPos;
            String _wOpr;
            String _wOpr1;
            
            Stack _wStack;

            _wStack = new Stack();
           
            for (_wPos = 0; _wPos <= objOrgExpr.Count -1; _wPos ++)
            {

                _wOpr = (string)  objOrgExpr[_wPos];
                switch (_wOpr)
                {
                    case "(":       
                        _wStack.Push(_wOpr);
                        break;
                    case ")":
                        // Pops operators to the output until the matching "(" is popped and
                        // discarded; CheckExpr has made sure one exists.
                        _wOpr1 = (string)_wStack.Pop();
                        while (!string.IsNullOrEmpty(_wOpr1.Trim()) & _wOpr1 != "(")
                        {
                            objBalanExpr.Add(_wOpr1);
                            _wOpr1 = (string)_wStack.Pop();
                        }
                        break;
                    case "+":
                    case "-":
                        if (_wStack.Count > 0)
                        {
                            // + and - have the lowest priority, so every stacked operator down to
                            // the nearest "(" or the bottom is output first; "5-2+1" becomes 5 2 -
                            // 1 + and is evaluated left to right. The break keeps Peek off an
                            // empty stack.
                            while (sOperator.IndexOf((string)_wStack.Peek()) >= 0 )
                            {
                                _wOpr1 = (string) _wStack.Pop();
                                objBalanExpr.Add( _wOpr1);
                                if (_wStack.Count <= 0)
                                {
                                    break;
                                }
                            }
                            _wStack.Push(_wOpr);
                        }
                        else
                        {
                            _wStack.Push(_wOpr);
                        }
                        break;
                    case "*":
                    case "/":
                        if (_wStack.Count > 0)
                        {
                            // * and / pop stacked *, / and ^ but stop at + or -, which must wait
                            // for the product on their right.
                            while (_wStack.Count > 0 && "*/^" .IndexOf((string) _wStack.Peek()) >= 0)
                            {
                                _wOpr1 = (string) _wStack.Pop();
                                objBalanExpr.Add( _wOpr1);
                            }
                            _wStack.Push(_wOpr);
                        }
                        else
                        {
                            _wStack.Push(_wOpr);
                        }
                            break;
                    case "^":
                        if (_wStack.Count > 0 )
                        {
                            // Only one "^" on top is popped, so a chain groups from the left:
                            // 2^3^2 gives 2 3 ^ 2 ^, which evaluates to 64.
                            if ("^" .IndexOf((string) _wStack.Peek())>= 0)
                            {
                                _wOpr1 = (string) _wStack.Pop();
                                objBalanExpr.Add( _wOpr1);
                                _wStack.Push(_wOpr);
                            
                            }
                            else
                            {
                                _wStack.Push(_wOpr);
                            }
                        }
                        else
                        {
                            _wStack.Push(_wOpr);
                        }
                        break;
                    default:
                        objBalanExpr.Add(_wOpr);
                        break;

                }
            }
            // Operators left at the end are output from the top down, higher priority first.
            while (_wStack.Count> 0)
            {
                _wOpr = (string) _wStack.Pop();
                objBalanExpr.Add(_wOpr);
            }
        }

        /// <summary>
        /// Evaluates the postfix list with a stack of string values; any token not found in
        /// sOperator, signed numbers included, is pushed as a value. For 2 3 4 * +, the * turns 3
        /// and 4 into 12, and the + turns 2 and 12 into 14, the value left on top.
        /// </summary>
        public string CalculatingBalan(ArrayList objBalan)
        {
            Stack _wStack;
            Int16 _wPos;
            
            String _wOpr;
            String _wNum1;
            String _wNum2;
            String _wbuffer;

            _wStack = new Stack();

            for (_wPos = 0; _wPos <= objBalan.Count-1 ; _wPos ++)
            {
                _wOpr = (string) objBalan[_wPos];

                if (sOperator.IndexOf(_wOpr) >= 0)
                {
                    // The right operand is on top and is popped first; the order matters for -, /
                    // and ^.
                    _wNum2 = (string) _wStack.Pop();
                    _wNum1 = (string) _wStack.Pop();
                    // Text that does not parse as a number makes Convert throw FormatException,
                    // which becomes the "#UNDEFINE" marker; other exceptions from Cal reach the
                    // caller.
                    try
                    {
                        _wbuffer = (string) Cal(_wNum1,_wNum2,_wOpr);
                    }
                    catch (FormatException)
                    {
                        _wbuffer = "#UNDEFINE";
                    }
                    // A result containing "#" stops evaluation and is returned at once, skipping
                    // the remaining tokens.
                    if (_wbuffer.IndexOf("#") >= 0)
                    {
                        _wStack.Clear();
                        _wStack.Push(_wbuffer);
                        return _wbuffer;
                    }
                    
                    _wStack.Push(_wbuffer);
                } else
                {
                    _wStack.Push(_wOpr);
                }

            }
            return (string) _wStack.Peek();
        }

        /// <summary>
        /// Parses both operands as decimal with the current culture and returns the result as a
        /// current-culture string, ready to be pushed back on the value stack. An operator outside
        /// the five cases gives an empty string.
        /// </summary>
        public  Object Cal(String sNum1, string sNum2, string cOpr)
        {
            String _wReturn;
            _wReturn = "";
            switch (cOpr)
            {
                case "+":
                    _wReturn = Convert.ToString(Convert.ToDecimal(sNum1) + Convert.ToDecimal(sNum2));
                    break;
                case "-":
                    _wReturn = Convert.ToString(Convert.ToDecimal(sNum1) - Convert.ToDecimal(sNum2));
                    break;
                case "*":
                    _wReturn = Convert.ToString(Convert.ToDecimal(sNum1) * Convert.ToDecimal(sNum2));
                    break;
                case "^":
                    // Power goes through double rather than decimal, so its result has double
                    // precision and formatting.
                    _wReturn = Convert.ToString(Math.Pow(Convert.ToDouble(sNum1), Convert.ToDouble(sNum2)));
                    break;
                case "/":
                    // A zero divisor gives the "#UNDEFINE" marker instead of an exception.
                    if (string.IsNullOrEmpty(sNum2.Trim()) | Convert.ToDecimal(sNum2) == 0)
                    {
                        _wReturn = "#UNDEFINE";
                    }
                    else
                    {
                        _wReturn = Convert.ToString(Convert.ToDecimal(sNum1) / Convert.ToDecimal(sNum2));
                    }

                    break;
            }

            return _wReturn;
        }

        /// <summary>
        /// Blank input returns an empty string before tokenizing. Any rule broken in CheckExpr, not
        /// only a missing operand, returns "Missing operand"; otherwise the result is the computed
        /// value or "#UNDEFINE".
        /// </summary>
        public String CalculateExpression(String sExpr)
        {
            if (string.IsNullOrEmpty(sExpr.Trim()))
            {
                return "";
            }

            ArrayList _wOrgExpr;
            ArrayList _wBalanExpr;

            _wOrgExpr = new ArrayList();
            _wBalanExpr = new ArrayList();

            _wOrgExpr.Clear();
            _wBalanExpr.Clear();

            CreateExpr(sExpr, _wOrgExpr);
            if (CheckExpr(_wOrgExpr))
            {
                GenBalanExpr(_wOrgExpr, _wBalanExpr);
                return CalculatingBalan(_wBalanExpr);
            }
            else
            {
                return "Missing operand";
            }

        }
    }
}
