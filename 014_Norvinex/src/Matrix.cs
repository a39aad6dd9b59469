using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;

namespace Norvinex
{
    class Matrix
    {
        ushort[][] matrix = null;
        public Matrix(ushort[][] _matrix)
        {
            matrix = _matrix;
        }

        public int RowCount
        {
            get
            {
                return matrix == null ? 0 : matrix.Length;
            }
        }

        internal ResultInfo[] FindMatches(int seriusId, ushort[] inputDataCode)
        {
            if (inputDataCode.Length == 0) return new ResultInfo[] { };

            List<ResultInfo> result = new List<ResultInfo>();
            for (int i = 0; i < RowCount; i++)
            {
                ushort[] row = matrix[i];
                int sameCount = 0;
                int firstPoint = 0;
                int secondPoint;

                foreach (ushort code in inputDataCode)
                {
                    // Repeated input codes each count again, so duplicates in the input raise
                    // sameCount.
                    if (row.Any(c => c == code))
                    {
                        sameCount++;
                    }
                }
                if (sameCount == 0)
                {
                    continue;
                }

                for (int j = 0; j < inputDataCode.Length - 1; j++)
                {
                    for (int p = 0; p < row.Length - 1; p++)
                    {
                        if (inputDataCode[j] == row[p] && inputDataCode[j + 1] == row[p + 1])
                        {
                            // The break counts each input pair at most once, however often it
                            // occurs in the row.
                            firstPoint++;
                            break;
                        }
                    }
                }

                secondPoint = sameCount + (firstPoint * 2);

                // Worked example: 3 shared codes and 1 matching pair give secondPoint 5; with a
                // row of length 10 and an input of length 4, the score is 5/10 * 5/4 = 0.625. The
                // score can exceed 1.
                float probability = (float)Math.Round((float)secondPoint / (float)(row.Length) * ((float)secondPoint / (float)inputDataCode.Length), 5);

                // seriusId is truncated to a byte, so values above 255 wrap.
                result.Add(new ResultInfo((byte)seriusId, i, probability));
            }

            // Ties in probability keep insertion order, because every entry in one call has the
            // same Class.
            return result.OrderByDescending(c => c.Probability).ThenBy(c => c.Class).Take(30).ToArray();
        }

        /// <summary>
        /// 行符号系列検索
        /// </summary>
        /// <param name="inputDataCode">距離計算符号列</param>
        internal ResultInfo[] FindNgramMatches(int seriusId, ushort[] inputDataCode, int sequenceLength)
        {
            if (inputDataCode.Length == 0) return new ResultInfo[] { };

            List<ResultInfo> result = new List<ResultInfo>();
            for (int i = 0; i < RowCount; i++)
            {
                ushort[] row = matrix[i];
                int getDifferenceRowSequence = 0;

                // Every aligned window pair is counted, so a run that repeats in the row or the
                // input adds more than one. When the input is shorter than sequenceLength the loop
                // never runs and the row is skipped.
                for (int j = 0; j < (inputDataCode.Length - (sequenceLength - 1)); j++)
                {
                    for (int p = 0; p < (row.Length - (sequenceLength - 1)); p++)
                    {
                        getDifferenceRowSequence += matchRowCode(inputDataCode, row, j, p, sequenceLength);
                    }
                }

                if (getDifferenceRowSequence == 0)
                {
                    continue;
                }

                // The count is divided by the row length only, not by the input length.
                float probability = (float)Math.Round((float)getDifferenceRowSequence / (float)(row.Length), 5);
                result.Add(new ResultInfo((byte)seriusId, i, probability));
            }

            return result.OrderByDescending(c => c.Probability).ThenBy(c => c.Class).Take(30).ToArray();
        }

        /// <summary>
        /// Returns 1 when sequenceLength codes match from both start positions, else 0.
        /// </summary>
        int matchRowCode(ushort[] row, ushort[] targetRow, int rowStart, int targetRowStart, int sequenceLength)
        {
            for (int i = 0; i < sequenceLength; i++)
            {
                if (row[rowStart + i] != targetRow[targetRowStart + i])
                {
                    return 0;
                }
            }

            return 1;
        }
    }
}
