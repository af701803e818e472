using System;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Net.NetworkInformation;
using UnityEngine;
using Mirror;
using Newtonsoft.Json;
using MySqlConnector;
using System.Data;

/******This script checks the database for an open quiz attempt of a user on a given quiz.
 * This is intended to prevent a user from closing and reopening a quiz attempt to alter his/her attempts.
 */
public class CheckAttempts : MonoBehaviour
{
   
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public string checkQuizAttempt(int quizId, int userId)
    {
        return CmdCheckQuizAttempt(quizId, userId);
    }

    string CmdCheckQuizAttempt(int quizId, int userId)
    {
        Debug.Log("checking for open quiz attempt");
        string Server = "learning-portal.example";
        string Database = "moodle";
        string Username = "mdluser";
        string password = "<DB_PASSWORD>";
        string attemptId = "";
        string uniqueId = "";
        string connectionString = $"Server={Server};Database={Database};User ID={Username};Password={password};";

        try
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();

                // Query the database to find the open quiz attempt for the user and quiz
                string query = "SELECT id FROM mdl45_quiz_attempts WHERE quiz = @quizId AND userid = @userId AND state = 'inprogress' LIMIT 1";
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@quizId", quizId);
                    command.Parameters.AddWithValue("@userId", userId);
                    // Execute the query and check for the open quiz attempt
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            Debug.Log("get attempt id");
                            Debug.Log("attemptId: "+reader.GetInt32("id"));
                            attemptId = reader.GetInt32("id").ToString(); // Retrieve the attempt ID
                            
                        }
                    }
                }
                if(attemptId != "")
                {
                    Debug.Log("get uniqueid");
                    query = "SELECT uniqueid FROM mdl45_quiz_attempts WHERE id = @attemptId";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@attemptId", attemptId);
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                Debug.Log("get uniqueid23");
                                uniqueId = reader.GetInt32("uniqueid").ToString(); // Retrieve the unique ID
                            }
                        }
                    }
                    
                    
                    
                }
                else
                {
                    return "";
                }
                
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error checking for open quiz attempt: " + ex.Message);
            return "";
        }

        return attemptId+"|"+uniqueId;
    }
}
