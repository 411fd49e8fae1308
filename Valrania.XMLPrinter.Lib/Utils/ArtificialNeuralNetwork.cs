using System;
using System.Collections;
using System.Collections.Generic;

namespace Valrania.XMLPrinter.Lib.Utils
{
    /// <summary>
    /// Artificial Neural Network
    /// </summary>
    public class ArtificialNeuralNetwork
    {
        /// <summary>
        /// Everything that must survive JsonData and Load lives in this table. The neuron counts
        /// are stored as double because the getters unbox through double, so a table from Load must
        /// hold them in that form too, or the casts throw.
        /// </summary>
        private Hashtable data;
        /// <summary>
        /// Neither learnCycles nor learningRate is stored in data, so JsonData does not save them,
        /// and a network from Load starts at 0 cycles and rate 0.8.
        /// </summary>
        private int learnCycles = 0;
        private double learningRate = 0.8;

        /// <summary>
        /// Used only by Load, which assigns data right after.
        /// </summary>
        private ArtificialNeuralNetwork()
        {
        }

        /// <summary>
        /// Create and initialize network with specific number of input, hidden and output neurons.
        /// </summary>
        public ArtificialNeuralNetwork(string name, int inputNeurons, int hiddenNeurons, int outputNeurons)
        {
            data = new Hashtable();
            data["name"] = name;
            data["input"] = (double)inputNeurons;
            data["hidden"] = (double)hiddenNeurons;
            data["output"] = (double)outputNeurons;

            // The weights are kept as flat lists, row-major by the source neuron. With 3 inputs
            // and 4 hidden neurons the list has 12 entries.
            ArrayList weights = new ArrayList();
            for (int i = 0; i < inputNeurons * hiddenNeurons; i++)
            {
                weights.Add(0.0);
            }
            data["hiddenWeights"] = weights;

            weights = new ArrayList();
            for (int i = 0; i < hiddenNeurons * outputNeurons; i++)
            {
                weights.Add(0.0);
            }
            data["outputWeights"] = weights;
        }

        /// <summary>
        /// Load neural network from stored JSON data.
        /// </summary>
        public static ArtificialNeuralNetwork Load(string data)
        {
            // Returns null for a null string or the literal text "null", so callers must handle a
            // null network.
            if (data == null || data == "null")
            {
                return null;
            }
            ArtificialNeuralNetwork ann = new ArtificialNeuralNetwork();
            // The decoded table is not checked against the expected keys or weight list sizes.
            ann.data = (Hashtable)JSON.JsonDecode(data);
            return ann; 
        }

        /// <summary>
        /// Get the neural network in JSON format (so it can be saved).
        /// </summary>
        public string JsonData
        {
            get
            {
                return JSON.JsonEncode(this.data);
            }
        }

        /// <summary>
        /// Name of the artificial neural network.
        /// </summary>
        public string Name
        {
            get
            {
                return (string)data["name"];
            }
        }

        /// <summary>
        /// Number of input neurons.
        /// </summary>
        public int InputNeurons
        {
            get
            {
                return (int)(double)data["input"];
            }
        }

        /// <summary>
        /// Number of hidden neurons.
        /// </summary>
        public int HiddenNeurons
        {
            get
            {
                return (int)(double)data["hidden"];
            }
        }

        /// <summary>
        /// Number of output neurons.
        /// </summary>
        public int OutputNeurons
        {
            get
            {
                return (int)(double)data["output"];
            }
        }

        /// <summary>
        /// Get weight between two specific input->hidden neurons.
        /// </summary>
        /// <param name="inputNeuron">Number of the input neuron.</param>
        /// <param name="hiddenNeuron">Number of the hidden neuron.</param>
        /// <returns>Weight between those two neurons.</returns>
        public double GetHiddenWeight(int inputNeuron, int hiddenNeuron)
        {
            // Index = inputNeuron * HiddenNeurons + hiddenNeuron. With 4 hidden neurons, input 2
            // and hidden 1 map to 2*4+1 = 9.
            return (double)((ArrayList)data["hiddenWeights"])[inputNeuron * this.HiddenNeurons + hiddenNeuron];
        }

        /// <summary>
        /// Set weight between two specific input->hidden neurons.
        /// </summary>
        public void SetHiddenWeight(int inputNeuron, int hiddenNeuron, double weight)
        {
            ((ArrayList)data["hiddenWeights"])[inputNeuron * this.HiddenNeurons + hiddenNeuron] = weight;
        }

        /// <summary>
        /// Get weight between two specific hidden->output neurons.
        /// </summary>
        /// <param name="hiddenNeuron">Number of the hidden neuron.</param>
        /// <param name="outputNeuron">Number of the output neuron.</param>
        /// <returns>Weight between those two neurons.</returns>
        public double GetOutputWeight(int hiddenNeuron, int outputNeuron)
        {
            // Index = hiddenNeuron * OutputNeurons + outputNeuron. With 2 outputs, hidden 3 and
            // output 1 map to 3*2+1 = 7.
            return (double)((ArrayList)data["outputWeights"])[hiddenNeuron * this.OutputNeurons + outputNeuron];
        }

        /// <summary>
        /// Set weight between two specific hidden->output neurons.
        /// </summary>
        public void SetOutputWeight(int hiddenNeuron, int outputNeuron, double weight)
        {
            ((ArrayList)data["outputWeights"])[hiddenNeuron * this.OutputNeurons + outputNeuron] = weight;
        }

        /// <summary>
        /// Number of completed training cycles.
        /// </summary>
        public int LearnCycles
        {
            get
            {
                return this.learnCycles;
            }
        }

        /// <summary>
        /// Learning rate (default 0.8).
        /// </summary>
        public double LearningRate
        {
            get
            {
                return this.learningRate;
            }
            set
            {
                // Clamped to [0, 1], so 1.5 becomes 1.0 and -0.2 becomes 0.0. The training loop
                // writes the field directly and bypasses this clamp.
                this.learningRate = Math.Max(0.0, Math.Min(1.0, value));
            }
        }

        /// <summary>
        /// Begin learning the network (random weights).
        /// </summary>
        /// <param name="trainData">Training set containing input and desired output values.</param>
        /// <param name="progressHandler">Function called after each training iteration.</param>
        public void Learn(List<double[]> trainData, LearnProgressDelegate progressHandler, Object obj, Random random)
        {
            if (random == null)
            {
                random = new Random();
            }

            this.learnCycles = 0;

            // Init random neuron weights.
            for (int i = 0; i < this.InputNeurons; i++)
            {
                for (int j = 0; j < this.HiddenNeurons; j++)
                {
                    // Start weights lie in [0, 1), so none are negative.
                    this.SetHiddenWeight(i, j, random.NextDouble());
                }
            }

            for (int i = 0; i < this.HiddenNeurons; i++)
            {
                for (int j = 0; j < this.OutputNeurons; j++)
                {
                    this.SetOutputWeight(i, j, random.NextDouble());
                }
            }

            // Loop until stopped.
            int[] indices = new int[trainData.Count];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = i;
            }
            // These start values are what the handler sees on its first call, at cycle 0.
            double maxError = 1.0;
            double avgError = 1.0;
            double[] desiredOutput = new double[this.OutputNeurons];
            // The handler is the only stop condition. It is called before every cycle, including
            // the first.
            while (progressHandler(this, maxError, avgError, this.learnCycles, obj))
            {
                // Random order 
                for (int i = 0; i < indices.Length; i++)
                {
                    // Each position is swapped with a random position, so samples are visited in a
                    // new order every cycle.
                    int j = random.Next(indices.Length);
                    if (j != i)
                    {
                        int k = indices[i];
                        indices[i] = indices[j];
                        indices[j] = k;
                    }
                }

                this.learnCycles++;
                // Classify all samples of training set.
                for (int idi = 0; idi < indices.Length; idi++)
                {
                    // The desired outputs start at offset InputNeurons. With 3 inputs and 2
                    // outputs, row [a,b,c,d,e] gives [d,e].
                    Array.Copy(trainData[indices[idi]], this.InputNeurons, desiredOutput, 0, this.OutputNeurons);
                    // The whole row is passed, and Learn reads only its first InputNeurons values
                    // as input.
                    this.Learn(trainData[indices[idi]], desiredOutput);
                }

                // Compute error.
                maxError = 0.0;
                avgError = 0.0;
                for (int idi = 0; idi < trainData.Count; idi++)
                {
                    double[] o = this.Propagate(trainData[idi]);
                    double error = 0.0;
                    for (int i = 0; i < o.Length; i++)
                    {
                        error += Math.Abs(o[i] - trainData[idi][this.InputNeurons + i]);
                    }
                    // The per-sample error is the mean absolute error over the outputs. Outputs
                    // 0.9 and 0.2 with targets 1 and 0 give (0.1+0.2)/2 = 0.15.
                    error /= o.Length;
                    if (error > maxError)
                    {
                        maxError = error;
                    }
                    avgError += error;
                }
                // With an empty training set this is 0/0, which gives NaN.
                avgError /= trainData.Count;

                // The rate follows the average error, so steps shrink as the fit improves.
                this.learningRate = avgError;
            }
        }

        /// <summary>
        /// Learning algorithm for one sample.
        /// </summary>
        /// <param name="input">Input values.</param>
        /// <param name="desiredOutput">Desired output values.</param>
        public void Learn(double[] input, double[] desiredOutput)
        {
            double[] hiddenOutput = new double[this.HiddenNeurons];
            for (int j = 0; j < this.HiddenNeurons; j++)
            {
                hiddenOutput[j] = 0.0;
                for (int i = 0; i < this.InputNeurons; i++)
                {
                    hiddenOutput[j] += input[i] * this.GetHiddenWeight(i, j);
                }
                hiddenOutput[j] = Sigmoid(hiddenOutput[j]);
            }

            double[] output = new double[this.OutputNeurons];
            for (int k = 0; k < this.OutputNeurons; k++)
            {
                output[k] = 0.0;
                for (int j = 0; j < this.HiddenNeurons; j++)
                {
                    output[k] += hiddenOutput[j] * this.GetOutputWeight(j, k);
                }
                output[k] = Sigmoid(output[k]);
            }

            double[] d2i = new double[this.OutputNeurons];
            double totalError = 0.0;
            for (int i = 0; i < this.OutputNeurons; i++)
            {
                d2i[i] = desiredOutput[i] - output[i];
                totalError += Math.Abs(d2i[i]);
            }

            // d1i uses the output weights as they were before this step changes them.
            double[] d1i = new double[this.HiddenNeurons];
            for (int i = 0; i < this.HiddenNeurons; i++)
            {
                d1i[i] = 0.0;
                for (int j = 0; j < this.OutputNeurons; j++)
                {
                    d1i[i] += d2i[j] * this.GetOutputWeight(i, j);
                }
            }

            for (int j = 0; j < this.HiddenNeurons; j++)
            {
                for (int i = 0; i < this.InputNeurons; i++)
                {
                    this.SetHiddenWeight(i, j, this.GetHiddenWeight(i, j) +
                        this.learningRate * hiddenOutput[j] * (1 - hiddenOutput[j]) * d1i[j] * input[i]);
                }
            }

            for (int k = 0; k < this.OutputNeurons; k++)
            {
                for (int j = 0; j < this.HiddenNeurons; j++)
                {
                    this.SetOutputWeight(j, k, this.GetOutputWeight(j, k) +
                        this.learningRate * output[k] * (1 - output[k]) * d2i[k] * hiddenOutput[j]);
                }
            }
        }

        /// <summary>
        /// Logistic sigmoid function.
        /// </summary>
        private double Sigmoid(double x)
        {
            // Output lies in (0, 1). For example, Sigmoid(0) = 0.5.
            return 1.0 / (1.0 + Math.Exp(-x));
        }

        /// <summary>
        /// Propagate input values through the network and return output values.
        /// </summary>
        public double[] Propagate(double[] input)
        {
            double[] hiddenOutput = new double[this.HiddenNeurons];
            for (int j = 0; j < this.HiddenNeurons; j++)
            {
                hiddenOutput[j] = 0.0;
                for (int i = 0; i < this.InputNeurons; i++)
                {
                    hiddenOutput[j] += input[i] * this.GetHiddenWeight(i, j);
                }
                hiddenOutput[j] = Sigmoid(hiddenOutput[j]);
            }

            double[] output = new double[this.OutputNeurons];
            for (int k = 0; k < this.OutputNeurons; k++)
            {
                output[k] = 0.0;
                for (int j = 0; j < this.HiddenNeurons; j++)
                {
                    output[k] += hiddenOutput[j] * this.GetOutputWeight(j, k);
                }
                output[k] = Sigmoid(output[k]);
            }
            return output;
        }

        /// <summary>
        /// Progress handler delegate.
        /// </summary>
        /// <param name="ann">The neural network that is being trained.</param>
        /// <param name="maxError">Error of the worst out values for training set values.</param>
        /// <param name="avgError">Average error for training set.</param>
        /// <param name="cycles">Number of completed training cycles.</param>
        /// <param name="obj">User defined object.</param>
        /// <returns>Return true to continue training, false to stop training.</returns>
        public delegate bool LearnProgressDelegate(ArtificialNeuralNetwork ann, double maxError, double avgError, int cycles, Object obj);
    }
}
